-- Build number (Game.buildNumber).
BuildNumberInit:Define("1.0")
