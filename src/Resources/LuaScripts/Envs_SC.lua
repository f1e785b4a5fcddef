-- Environments: ENV = "scene run in stream ENV while MAIN is in that environment" ("" = none).
EnvInit:Create{ START = "" }
