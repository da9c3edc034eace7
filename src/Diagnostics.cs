using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Writes the mod's own diagnostic lines on a worker thread, so a line never waits on the log listener's disk write.
/// </summary>
internal static class Diagnostics
{
	private static readonly ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();

	private static readonly AutoResetEvent Wake = new AutoResetEvent(false);

	private static ManualLogSource _source;

	private static Thread _writer;

	/// <summary>
	/// Lines queued and not yet drained. The limit check reads this single int.
	/// </summary>
	private static int _queued;

	private static int _dropped;

	private static volatile bool _quitting;

	private const int QueueLimit = 20000;

	/// <summary>
	/// Fetched every time rather than captured, so turning debug logging on in the configuration manager takes effect at once.
	/// </summary>
	internal static bool Enabled => InnConfig.DebugLog != null && InnConfig.DebugLog.Value;

	internal static void Log(string message)
	{
		if (Enabled)
		{
			Write(message);
		}
	}

	internal static void Log(ref LogInterpolatedStringHandler handler)
	{
		if (handler.IsEnabled)
		{
			Write(handler.ToStringAndClear());
		}
	}

	/// <summary>
	/// Why a civilian behaved the way it did, line by line.
	/// </summary>
	internal static void Navigation(string message)
	{
		if (Enabled)
		{
			Write(message);
		}
	}

	internal static void Navigation(ref LogInterpolatedStringHandler handler)
	{
		if (handler.IsEnabled)
		{
			Write(handler.ToStringAndClear());
		}
	}

	internal static void Write(string message)
	{
		using Perf.Scope perf = Perf.Measure("nested/log.write");
		// The log source and the writer thread are created by the first line written, not when the
		// mod loads.
		if (_writer == null)
		{
			StartWriter();
		}
		if (_quitting)
		{
			// The writer has been flushed; a write now still happens, on whatever thread asked.
			_source.LogInfo(message);
			return;
		}
		// Once 20000 lines are pending, new lines are only counted in _dropped. This keeps a
		// stalled listener from growing the queue without bound.
		if (Volatile.Read(ref _queued) >= QueueLimit)
		{
			// Counted rather than dropped silently, so the log shows that lines are missing and roughly how many.
			Interlocked.Increment(ref _dropped);
			return;
		}
		Interlocked.Increment(ref _queued);
		Queue.Enqueue(message);
		Wake.Set();
	}

	private static void StartWriter()
	{
		_source = Logger.CreateLogSource("Innangard");
		_writer = new Thread(WriteLoop)
		{
			IsBackground = true,
			Name = "Innangard log",
			Priority = ThreadPriority.BelowNormal,
		};
		_writer.Start();
		// Lines still queued when the game closes must not be lost to process exit.
		Application.quitting += Flush;
	}

	private static void WriteLoop()
	{
		while (true)
		{
			// An AutoResetEvent folds many Sets into one wake. Drain empties the whole queue each
			// time, and the 500 ms timeout drains anyway if a wake is missed.
			Wake.WaitOne(500);
			Drain();
		}
	}

	private static void Drain()
	{
		while (Queue.TryDequeue(out string line))
		{
			// Decremented as each line leaves the queue, before the listener writes it, so room
			// frees up even while a write is slow.
			Interlocked.Decrement(ref _queued);
			// A listener that throws loses only that line. The loop has no other handler, so an
			// escaping exception would end the writer thread.
			try
			{
				_source.LogInfo(line);
			}
			catch (Exception)
			{
			}
		}
		// Read and reset in one step, so drops counted while this warning is written go into the
		// next report.
		int missed = Interlocked.Exchange(ref _dropped, 0);
		if (missed > 0)
		{
			try
			{
				_source.LogWarning($"Innangard[log]: {missed} verbose line(s) were not written - the log could not keep up with them");
			}
			catch (Exception)
			{
			}
		}
	}

	private static void Flush()
	{
		// Set before draining, so lines written from now on go straight to the source instead of
		// into a queue nothing will drain again.
		_quitting = true;
		Drain();
	}

	/// <summary>
	/// An interpolated string that is not built at all when its lines would not be written anywhere.
	/// </summary>
	[InterpolatedStringHandler]
	internal ref struct LogInterpolatedStringHandler
	{
		private StringBuilder _builder;

		internal readonly bool IsEnabled;

		/// <summary>
		/// With isEnabled false the compiler skips every Append call, so the interpolation's
		/// arguments are never evaluated.
		/// </summary>
		public LogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
		{
			isEnabled = Enabled;
			IsEnabled = isEnabled;
			// A rough starting capacity: 20 literal characters and 3 holes give 44.
			_builder = isEnabled ? new StringBuilder(literalLength + (formattedCount * 8)) : null;
		}

		public void AppendLiteral(string value)
		{
			_builder?.Append(value);
		}

		public void AppendFormatted<T>(T value)
		{
			if (_builder != null && value is not null)
			{
				_builder.Append(value);
			}
		}

		public void AppendFormatted<T>(T value, string format)
		{
			if (_builder == null || value is null)
			{
				return;
			}
			if (value is IFormattable formattable)
			{
				// A null provider formats with the current culture.
				_builder.Append(formattable.ToString(format, null));
			}
			else
			{
				_builder.Append(value);
			}
		}

		public void AppendFormatted(string value)
		{
			if (_builder != null && value is not null)
			{
				_builder.Append(value);
			}
		}

		internal string ToStringAndClear()
		{
			if (_builder == null)
			{
				return string.Empty;
			}
			string text = _builder.ToString();
			// Released so a second call cannot return the same message again.
			_builder = null;
			return text;
		}
	}
}
