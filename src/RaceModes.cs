/// <summary>
/// Three race modes: time trial, quick race and twenty-four.
/// </summary>
public enum RaceModes {
	TimeTrial,
	Quick,
	TwentyFour,
}
