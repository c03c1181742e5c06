/*
 * Lists three fit-method labels inside Translation.Noop calls within a private constructor that
 * nothing in the class calls.
 */
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]

namespace MapLib
{
	internal class DrainCreateMethodStrings
	{
		private DrainCreateMethodStrings()
		{
			NGettext.Wpf.Translation.Noop("Multi Fit");
			NGettext.Wpf.Translation.Noop("Best Fit");
			NGettext.Wpf.Translation.Noop("Linear Fit");
		}
	}
}
