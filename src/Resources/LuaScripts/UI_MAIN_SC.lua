-- Stream UI's start scene.
AR:Summary{ env = "UI" }
