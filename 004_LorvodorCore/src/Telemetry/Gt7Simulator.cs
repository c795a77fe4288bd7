using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lorvodor.Core.Telemetry;

/// <summary>
/// A fake PS5 for exercising the rest of the stack without GT7 running. It lets a developer or
/// tester advance through laps without playing.
///
/// It does what the console does. It registers as the destination when it receives any packet
/// on the heartbeat port, then streams telemetry back at ~60Hz. Speed is in m/s and Y is up.
/// The track is laid out as a circle in the X/Z plane around the origin.
/// </summary>
public sealed class Gt7Simulator(Gt7SimulatorOptions options)
{
	/// <summary>
	/// The simulation clock. Unscaled - <see cref="Gt7SimulatorOptions.TimeScale"/> changes
	/// pacing, not the console's heartbeat.
	/// </summary>
	private const double TicksPerSecond = 59.94;

	public int PacketsSent { get; private set; }
	public int LapsCompleted { get; private set; }

	public async Task RunAsync(CancellationToken ct)
	{
		using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, options.HeartbeatPort));
		IPEndPoint? target = null;
		var lastHeartbeat = Stopwatch.StartNew();

		var listen = Task.Run(async () =>
		{
			while (!ct.IsCancellationRequested)
			{
				try
				{
					var result = await socket.ReceiveAsync(ct);
					// Whichever endpoint sent the most recent packet becomes the destination, and
					// it replaces any earlier one.
					target = result.RemoteEndPoint;
					lastHeartbeat.Restart();
				}
				catch (OperationCanceledException)
				{
					break;
				}
				// Transient ICMP noise is ignored, as on a real socket
				catch (SocketException) { }
			}
		}, ct);

		var clock = Stopwatch.StartNew();
		// Ticks already "sent", so a destination that (re)connects part-way through doesn't
		// get a burst of catch-up packets.
		long tick = 0;
		var angle = 0.0;
		var lapStartTick = 0.0;
		short lap = 1;
		int? lastLapMs = null;
		int? bestLapMs = null;

		// With the defaults, 31 / 59.94 / 300 comes to about 0.00172 rad per tick, so one lap is
		// about 3650 ticks, roughly 61 s.
		var radiansPerTick = options.SpeedMetersPerSecond / TicksPerSecond / options.RadiusMeters;
		var packetId = Random.Shared.Next();
		var driver = options.Driving ? new SimulatedDriver(options.SpeedMetersPerSecond) : null;
		try
		{
			while (!ct.IsCancellationRequested)
			{
				if (target is null || lastHeartbeat.Elapsed > options.HeartbeatTimeout)
				{
					// Nothing listening: sit quietly rather than burn CPU, and start the
					// clock fresh so it doesn't owe the world any catch-up ticks.
					target = null;
					await Task.Delay(50, ct);
					clock.Restart();
					// Resetting tick along with the clock keeps due - tick small once a listener
					// returns. The lap start moves with it, so the lap clock carries on.
					lapStartTick -= tick;
					tick = 0;
					continue;
				}

				// How many ticks the console "should" have sent by now, given the elapsed time.
				var due = (long)(clock.Elapsed.TotalSeconds * TicksPerSecond * options.TimeScale);
				while (tick < due)
				{
					// The driver is given the lap fraction before this tick's advance.
					var state = driver?.Step(angle / (2 * Math.PI));
					angle += state.HasValue
						? state.Value.SpeedMs / TicksPerSecond / options.RadiusMeters
						: radiansPerTick;
					if (angle >= 2 * Math.PI)
					{
						angle -= 2 * Math.PI;
						// This counts the crossing tick as part of the finished lap, so the next
						// lap starts at tick + 1.
						lastLapMs = (int)Math.Round((tick + 1 - lapStartTick) * 1000.0 / TicksPerSecond);
						bestLapMs = bestLapMs is null ? lastLapMs : Math.Min(bestLapMs.Value, lastLapMs.Value);
						lapStartTick = tick + 1;
						lap++;
						LapsCompleted++;
					}

					var frame = new SimulatedFrame
					{
						PacketId = 100000 + PacketsSent,

						// Y is up; X/Z is the horizontal plane.
						PosX = (float)(options.RadiusMeters * Math.Cos(angle)),
						PosY = 10f,
						PosZ = (float)(options.RadiusMeters * Math.Sin(angle)),
						SpeedMetersPerSecond = options.SpeedMetersPerSecond,
						EngineRpm = 6500f,
						CurrentLap = lap,
						LastLapTimeMs = lastLapMs,
						BestLapTimeMs = bestLapMs,
						Throttle = 0.8f,
						CarCode = options.CarCode,
						CurrentLapTimeMs = (int)((tick + 1 - lapStartTick) * 1000.0 / TicksPerSecond),
						SteeringAngleDeg = 5f,
					};

					if (state is { } s)
					{
						frame.SpeedMetersPerSecond = (float)s.SpeedMs;
						frame.Throttle = s.Throttle;
						frame.Brake = s.Brake;
						frame.Gear = s.Gear;
						frame.EngineRpm = s.Rpm;
						frame.TyreTemps = s.TyreTemps;
						frame.FuelLevel = s.Fuel;
						frame.MinAlertRpm = 7000;
						frame.MaxAlertRpm = 7800;
					}

					var bytes = TelemetryPacketWriter.Encode(frame, packetId++);
					// The target captured here may be cleared or changed by the listener between
					// ticks.
					await socket.SendAsync(bytes, bytes.Length, target);
					PacketsSent++;
					tick++;
				}

				await Task.Delay(5, ct);
			}
		}
		catch (OperationCanceledException)
		{
		}

		// ContinueWith observes the listener's completion, including cancellation, without
		// rethrowing.
		await listen.ContinueWith(_ => { }, TaskScheduler.Default);
	}
}

public readonly record struct DriverState(double SpeedMs, float Throttle, float Brake, int Gear, float Rpm, float[] TyreTemps, float Fuel);

/// <summary>
/// The driving model. It carries the tyre and fuel state but has nothing to do with packets
/// or sockets. Its behaviour can therefore be tested without a UDP round trip.
/// </summary>
public sealed class SimulatedDriver
{
	/// <summary>
	/// These match the MinAlertRpm/MaxAlertRpm values the simulator puts in driving frames.
	/// </summary>
	public const short ShiftLightsFrom = 7000;
	public const short ShiftAt = 7800;

	/// <summary>
	/// Each corner's position along the lap, how tight it is (the car's speed scales with this),
	/// and the direction it turns. Four corners are enough to exercise braking and shifting
	/// without making the lap longer than it needs to be to fruitfully test.
	/// </summary>
	private static readonly (double Fraction, double SpeedFactor, int Direction)[] Corners =
	[
		(0.18, 0.42, 1), (0.42, 0.70, -1), (0.66, 0.35, 1), (0.90, 0.60, -1),
	];

	/// <summary>Top speed out of each gear, km/h.</summary>
	private static readonly int[] GearTopKmh = [0, 80, 115, 150, 185, 220, 255, 400];

	private readonly double _top;
	private readonly float[] _tyres;
	private float _fuel;
	private double _lastFraction;

	/// <param name="baseSpeedMs">Base speed in m/s; the top speed on the straights is 1.6 times this.</param>
	public SimulatedDriver(double baseSpeedMs)
	{
		_top = baseSpeedMs * 1.6;
		_tyres = [70, 70, 66, 66];
		_fuel = 60;
		_lastFraction = -1;
	}

	public DriverState Step(double lapFraction)
	{
		var speed = SpeedAt(lapFraction);

		// Speeding up just ahead means throttle; slowing just ahead means brake.
		var aheadAccel = (SpeedAt(lapFraction + 0.004) - speed) / _top;
		// Looking 0.4% ahead, a drop of 1/60 of top speed gives full brake.
		var brake = (float)Math.Clamp(-aheadAccel * 60.0, 0, 1);
		var throttle = brake > 0.05f ? 0f : (float)Math.Clamp(speed / _top > 0.97 ? 1.0 : 0.3 + aheadAccel * 120.0, 0, 1);

		var kmh = speed * 3.6;
		// Speeds of 400 km/h or more find no index (-1), so the gear drops to 1.
		var gear = Math.Max(1, Array.FindIndex(GearTopKmh, top => kmh < top));
		// The band starts 25% below the previous gear's top speed, so revs are already above 4200
		// just after a shift.
		var low = GearTopKmh[gear - 1] * 0.75;
		var high = GearTopKmh[gear];

		// Revs rise across the gear's speed band and are clamped to the engine's range.
		var raw = 4200.0 + (kmh - low) / (high - low) * 3900.0;
		var rpm = (float)Math.Clamp(raw, 3000, 8300);

		// Each tyre heats with the work it's doing - the outside of a left-hander is on the
		// right, and vice versa - and drifts back to ambient otherwise.
		var lateral = 0.0;
		foreach (var (fraction, _, direction) in Corners)
		{
			var distance = Math.Abs(lapFraction - fraction);
			// Lateral load ramps linearly to 0 at 5% of the lap from each corner. It is signed by
			// turn direction.
			lateral += direction * Math.Max(0, 1 - distance / 0.05);
		}

		var load = speed / _top;
		var target = new[]
		{
			(float)(64 + brake * 45 + Math.Max(0, -lateral) * 35 * load),
			(float)(64 + brake * 45 + Math.Max(0, lateral) * 35 * load),
			(float)(60 + throttle * load * 32 + brake * 16 + Math.Max(0, -lateral) * 30 * load),
			(float)(60 + throttle * load * 32 + brake * 16 + Math.Max(0, lateral) * 30 * load),
		};

		for (var i = 0; i < 4; i++)
			_tyres[i] += (target[i] - _tyres[i]) / 100f;

		// A lap costs fuel in proportion to how hard it was driven, and a fresh tank when the
		// level runs low - this is a soak, not a fuel strategy test.
		if (_lastFraction >= 0)
		{
			var delta = lapFraction - _lastFraction;
			// Wraps across the lap boundary, e.g. going from 0.99 to 0.01 gives a delta of 0.02.
			if (delta < 0) delta += 1;
			_fuel = Math.Max(0, _fuel - (float)(delta * 2.4 * (0.4 + throttle) / 1.1));
			// Refilling below 5 keeps the level between 5 and 60 after any step.
			if (_fuel < 5) _fuel = 60;
		}

		_lastFraction = lapFraction;

		return new DriverState(speed, throttle, brake, gear, rpm, (float[])_tyres.Clone(), _fuel);
	}

	/// <summary>
	/// Speed (m/s) at a point on the lap. It dips towards each corner's speed factor around that corner.
	/// </summary>
	private double SpeedAt(double lapFraction)
	{
		var f = lapFraction % 1.0;
		var speed = _top;
		foreach (var (fraction, factor, _) in Corners)
		{
			var d = f - fraction;
			// The distance is wrapped into -0.5..0.5 so that corners near the lap boundary still
			// dip.
			if (d < -0.5) d += 1;
			if (d > 0.5) d -= 1;

			// The slowdown into the corner is short; getting back up to speed after it takes longer.
			var depth = d < 0 ? 0.035 : 0.110;
			var dip = Math.Max(0, 1 - Math.Abs(d) / depth);
			// Overlapping dips do not add together. The slowest corner wins.
			speed = Math.Min(speed, _top * (1 - (1 - factor) * dip));
		}

		return speed;
	}
}
