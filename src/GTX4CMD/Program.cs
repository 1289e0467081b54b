/*
 * Entry point that returns the exit code from Command.Run.
 */

namespace GTX4CMD
{
	class Program
	{
		static int Main(string[] args)
		{
			Command cmd = new Command();
			return cmd.Run(args);
		}
	}
}
