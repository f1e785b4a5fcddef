-- Fonts by number (name is one the text layer knows) and text colours by number.
FontsBoot:Init{ { name = "Arial18", file = "Arial", number = 0 } }
FontColorsInit:Create{ [0] = Color:New(255, 255, 255, 255) }
