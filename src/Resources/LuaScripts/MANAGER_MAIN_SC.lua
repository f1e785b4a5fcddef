-- Stream MANAGER's start scene.
AR:Summary{ env = "UI" }
