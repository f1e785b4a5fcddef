-- Window title, read once before anything else loads; only WindowInit exists in this state.
WindowInit:Create{ title = "Adventure" }
