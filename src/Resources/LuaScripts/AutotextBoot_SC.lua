-- Autotext files, each loaded by its upper-cased name and holding AutotextInit:Create{ KEY = "text" }. None yet.
AutotextBoot:Load{}
