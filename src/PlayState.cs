/*
 * Lists game play states, numbered upward from Stop at zero.
 */
namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
	/// ゲームの状態
	/// </summary>
	public enum PlayState
	{
        Stop = 0,
		Playing,
		Pause,
		Wating,
        TeleMode
	}
}
