/// <summary>
/// Three flag values, in declared order 0, 1 and 2.
/// </summary>
public enum Flags {
	Green,
	White,
	Checkered,
}
