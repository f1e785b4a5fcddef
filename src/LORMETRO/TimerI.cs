/*
 * Internal frame-timer contract: advance by elapsed time, set or read the fps and frame, query the
 * duration and completion, and reset.
 */
namespace LORMETRO
{
	internal interface TimerI
	{
		void Update(double argElapsedTime);
		void SetFps(double argFps);
		void SetFrame(int argFrame);
		void SetFrameF(double argFrame);
		int GetFrame();
		double GetFrameF();
		int GetMaxFrame();
		double GetElapsedTime();
		double GetFps();
		bool GetDone();
		double GetDuration();
		int GetFrames();
		void Reset();
	}
}
