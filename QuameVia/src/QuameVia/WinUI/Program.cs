/*
 * Entry point for the Windows app: it initializes WinRT COM wrapper support, then starts the XAML
 * application and creates App inside the start callback.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace QuameVia.WinUI;

/// <summary>
/// Program class.
/// </summary>
public static partial class Program
{
	/// <summary>
	/// Main method.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
	[global::System.Diagnostics.DebuggerNonUserCode]
	[STAThread]
	static void Main(string[] args)
	{
		global::WinRT.ComWrappersSupport.InitializeComWrappers();
		global::Microsoft.UI.Xaml.Application.Start((p) => {
			var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
				global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
			// Installed before App is constructed so that async continuations on this thread run
			// through its dispatcher queue.
			global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
			new global::QuameVia.WinUI.App();
		});
	}
}
