-- Brain entries: { guid, present, name, _, isWritable, isCached, fn, logicText }. None yet.
BrainInit:Create{}
