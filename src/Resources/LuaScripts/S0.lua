-- First scene of stream MAIN: a background graphic (prefab S0_BG, see CSV/Prefabs).
AR:Summary{ env = "START", bg = "S0_BG" }
