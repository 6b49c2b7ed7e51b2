/*
 * Starts a background polling loop at construction that publishes a forced-logout request on the
 * event bus once the configured time has passed since the timer was created. The loop checks every
 * `_precision` milliseconds and publishes at most once. Disposing before then ends the loop
 * without publishing.
 */
using System;
using System.Threading.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.UI.Timers
{
	public class ForceLogoutTimer : IDisposable
	{
		private readonly IEventBus _eventBus;
		private readonly int _precision;
		private readonly long _interval;
		private readonly DateTime _startTime;
		private bool _disposing;

		public ForceLogoutTimer(IEventBus eventBus, int precision, long interval)
		{
			_eventBus = eventBus;
			_precision = precision;
			_interval = interval;
			_disposing = false;
			_startTime = DateTime.Now;

			Task.Run(() => Worker()).ConfigureAwait(false);
		}

		public async Task Worker()
		{
			while (!_disposing)
			{
				// `_interval` is in seconds and `_precision` is a `Task.Delay` wait in
				// milliseconds, so precision 500 with interval 60 checks twice a second and fires
				// after about a minute.
				if ((DateTime.Now - _startTime).TotalSeconds >= _interval)
				{
					_eventBus.Publish(new ForceLogoutByUserInactivityRequested());
					break;
				}
				await Task.Delay(_precision);
			}
		}

		public void Dispose()
		{
			if (!_disposing)
			{
				_disposing = true;
			}
		}
	}
}
