-- Inventory items: ITEM = "scene that views it" ("" = not viewable). At least one is required.
InventoryInit:Create{ ITEM = "" }
