-- Stream CHEAT's start scene.
AR:Summary{ env = "UI" }
