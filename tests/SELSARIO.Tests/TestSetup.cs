using System.Runtime.CompilerServices;

// The tests share one MariaDB, Redis and the stand-ins, and Mono's runtime is fragile with many threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SELSARIO.Tests
{
	static class TestSetup
	{
		// Outside a web application, Mono's System.Web finds its HttpEncoder through a configuration system of its
		// own that no longer sees this project's app.config; the first HtmlDecode would then empty appSettings and
		// connectionStrings for every later test. The default encoder set here needs no configuration.
		[ModuleInitializer]
		internal static void Init()
		{
			System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
		}
	}
}
