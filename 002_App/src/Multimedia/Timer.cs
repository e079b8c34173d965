using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
	/// <summary>
	/// A periodic timer with a millisecond period. Tick is raised on the timer's own thread, one
	/// call at a time; a late tick is not repeated to catch up. ElapsedTicks counts the ticks
	/// completed since Start, so it reads 0 during the first Tick.
	/// </summary>
	public sealed class Timer : IDisposable
	{
		Thread thread;
		volatile bool running;
		long elapsedTicks;

		public TimerMode Mode { get; set; } = TimerMode.Periodic;
		/// <summary>Period in milliseconds.</summary>
		public int Period { get; set; } = 1;
		/// <summary>Resolution in milliseconds (the period is kept to within it).</summary>
		public int Resolution { get; set; } = 1;
		public bool IsRunning { get { return running; } }
		public long ElapsedTicks { get { return Interlocked.Read(ref elapsedTicks); } }

		public event EventHandler Tick;

		public void Start()
		{
			if (running)
				return;
			Interlocked.Exchange(ref elapsedTicks, 0);
			running = true;
			thread = new Thread(Run) { IsBackground = true, Name = "Multimedia.Timer", Priority = ThreadPriority.Highest };
			thread.Start();
		}

		/// <summary>Stops the timer; from outside the timer thread, waits for a running Tick to end.</summary>
		public void Stop()
		{
			running = false;
			Thread t = thread;
			if (t != null && t != Thread.CurrentThread)
				t.Join();
		}

		void Run()
		{
			Stopwatch watch = Stopwatch.StartNew();
			double due = Period;
			while (running)
			{
				double wait = due - watch.Elapsed.TotalMilliseconds;
				if (wait > 0)
				{
					Thread.Sleep((int)Math.Max(0, Math.Min(wait, Resolution)));
					continue;
				}
				if (!running)
					break;
				Tick?.Invoke(this, EventArgs.Empty);
				Interlocked.Increment(ref elapsedTicks);
				if (Mode == TimerMode.OneShot)
				{
					running = false;
					break;
				}
				due = Math.Max(due + Period, watch.Elapsed.TotalMilliseconds);
			}
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
