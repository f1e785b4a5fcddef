-- Flag names (global Flags, all false at start). None yet.
FlagsInit:Create{}
