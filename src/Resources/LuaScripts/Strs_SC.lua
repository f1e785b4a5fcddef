-- String variable names (global StrTable); each name ends in _ST. None yet.
StrTableInit:Create{}
