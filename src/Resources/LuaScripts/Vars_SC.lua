-- Number variable names (global VarTable); each name ends in _VT. None yet.
VarTableInit:Create{}
