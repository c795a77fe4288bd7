namespace Lorvodor.Core.Telemetry;

public sealed class Gt7SimulatorOptions
{
	/// <summary>
	/// UDP port the simulator is sent heartbeats on.
	/// </summary>
	public int HeartbeatPort { get; init; } = 33739;

	/// <summary>
	/// Simulation rate relative to the console's packet rate. A value of 2.0 runs twice as fast.
	/// This is handy for soaking the recorder without waiting in real time.
	/// </summary>
	public double TimeScale { get; init; } = 1.0;

	/// <summary>
	/// Track radius, in the metres the console reports positions in.
	/// </summary>
	public float RadiusMeters { get; init; } = 300f;

	/// <summary>
	/// Constant speed used when Driving is off. With Driving on, it is the base speed and straights
	/// run at 1.6 times it.
	/// </summary>
	public float SpeedMetersPerSecond { get; init; } = 31.0f;
	public int CarCode { get; init; } = 3412;

	/// <summary>
	/// If no heartbeat arrives within this time, the simulator stops sending until one arrives.
	/// </summary>
	public TimeSpan HeartbeatTimeout { get; init; } = TimeSpan.FromSeconds(10);

	/// <summary>
	/// When set, drives the car around a multi-corner track with gear changes, braking and a throttle trace.
	/// </summary>
	public bool Driving { get; init; } = false;
}
