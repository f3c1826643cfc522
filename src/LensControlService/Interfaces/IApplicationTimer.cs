using System.Timers;

namespace LensControlService.Interfaces
{
	public interface IApplicationTimer
	{
		/// <summary>
		/// Uses the System.Timers handler type, so subscribers receive ElapsedEventArgs carrying
		/// the signal time.
		/// </summary>
		public event ElapsedEventHandler Elapsed;

		/// <summary>
		/// When Reset called the timer stops currently running task and start a new one.
		/// </summary>
		void Reset();

		/// <summary>
		/// Starting the specific task after the services starts. This will be triggered only once.
		/// <see cref="IScheduleTask.InitialDelay" />
		/// <see cref="IScheduleTask.Frequency" />
		/// </summary>
		void Start();

		/// <summary>
		/// Stop currently running task.
		/// </summary>
		void Stop();
	}
}
