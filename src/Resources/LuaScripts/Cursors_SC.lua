-- Cursors: each is a source rect on the cursor sheet UI_Cursors and its hot point.
-- default, leftNode, rightNode and uturnNode must name cursors defined here.
CursorInit:Create{
	default = "ARROW", leftNode = "LEFT", rightNode = "RIGHT", uturnNode = "UTURN",
	ARROW = { source = Rect:LTWH(0, 0, 32, 32), activePt = Point:New(0, 0), ovl = "UI_Cursors" },
	LEFT = { source = Rect:LTWH(32, 0, 32, 32), activePt = Point:New(16, 16), ovl = "UI_Cursors" },
	RIGHT = { source = Rect:LTWH(64, 0, 32, 32), activePt = Point:New(16, 16), ovl = "UI_Cursors" },
	UTURN = { source = Rect:LTWH(96, 0, 32, 32), activePt = Point:New(16, 16), ovl = "UI_Cursors" },
}
