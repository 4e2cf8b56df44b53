/// <summary>
/// up, down, left, right
/// </summary>
[System.Flags]
public enum TKSwipeDirection
{
	/// <summary>
	/// Each single direction takes its own bit, from Left as 1 up to DownRight as 128, so several
	/// directions can be held in one value and tested with bitwise AND.
	/// </summary>
	Left = 1 << 0,
	Right = 1 << 1,
	Up = 1 << 2,
	Down = 1 << 3,

	UpLeft = 1 << 4,
	DownLeft = 1 << 5,
	UpRight = 1 << 6,
	DownRight = 1 << 7,

	/// <summary>
	/// Group values are unions of those bits; for example Cardinal is 1|2|4|8 = 15, Diagonal is
	/// 16|32|64|128 = 240, and All is 255.
	/// </summary>
	Horizontal = Left | Right,
	Vertical = Up | Down,
	Cardinal = Horizontal | Vertical, // left|right|up|down
	DiagonalUp = UpLeft | UpRight, // upLeft|upRight
	DiagonalDown = DownLeft | DownRight, // downLeft|downRight
	DiagonalLeft = UpLeft | DownLeft, // upLeft|downLeft
	DiagonalRight = UpRight | DownRight, // upRight|downRight
	Diagonal = DiagonalUp | DiagonalDown, // upLeft|downLeft|upRight|downRight
	RightSide = Right | DiagonalRight, // right|upRight|downRight
	LeftSide = Left | DiagonalLeft, // left|upLeft|downLeft
	TopSide = Up | DiagonalUp, // up|upLeft|upRight
	BottomSide = Down | DiagonalDown, // down|downLeft|downRight

	All = Cardinal | Diagonal // left|right|up|down|upLeft|downLeft|upRight|downRight
}
