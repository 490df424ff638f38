using System.Runtime.CompilerServices;
using Utilities;
using Xunit;

// LogHelper is a singleton with static settings: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Utilities.Tests
{
	internal static class TestSetup
	{
		/// <summary>
		/// Set once before any test, as a program would at its start: the deletion timer is made with a short interval by the first DeleteLogFile.
		/// </summary>
		[ModuleInitializer]
		internal static void Init()
		{
			LogHelper.DeleteLogInterval = 200;
		}
	}
}
