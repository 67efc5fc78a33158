using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;

using HandyControl.Controls;
using HandyControl.Tools;

using Prism.Common;
using Prism.Events;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using Window = System.Windows.Window;

namespace ObroLio.Views
{
	/// <summary>
	/// FebMainWindow.xaml 的互動邏輯
	/// </summary>
	public partial class FebMainWindow : Window
	{
		/// <summary>
		/// Assigned only after the helper script has finished, so nothing is published to this
		/// window before the subscription below exists.
		/// </summary>
		private readonly IEventAggregator _eventAggregator;

		public FebMainWindow(IEventAggregator eventAggregator)
		{
			InitializeComponent();

			// The script is looked up in the process working directory, not the executable folder,
			// so launching from elsewhere makes cscript fail to find it.
			string currentPath = Environment.CurrentDirectory;
			currentPath = Path.Combine(currentPath, "help.vbs");
			var psi = new ProcessStartInfo
			{
				FileName = "cscript.exe",
				Arguments = $"//B //Nologo \"{currentPath}\"",
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true
			};
			// Start failures are swallowed so a missing script or cscript never blocks the window
			// from opening.
			try
			{
				using var process = Process.Start(psi);
				// Blocks the UI thread inside the constructor until the script ends, so a script
				// that hangs keeps the window from appearing.
				process.WaitForExit();
			}
			catch (Exception)
			{
			}

			_eventAggregator = eventAggregator;
			// The filter passes only messages keyed for this window, and they are handled on the
			// publisher's thread.
			_eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FebMainWindow));

			// 主視窗被聚焦時自動刷新 token
			Activated += (_, _) =>
			{
				if (App.GlobalVariable.IsLoaded)
					TokenRefreshHelper.RefreshIfNeededAsync();
			};
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			//本窗口添加句柄帽子
			//因為WPF ActivatedEvent无法监听浏览器(比如chrome)是否激活,无法监听到Windows窗口是否已激活，启动浏览器页面时，需要另外监听
			//所以是需要添加句柄钩子来监听,因此才需要窗口類別
			((HwndSource)PresentationSource.FromVisual(this)).AddHook(ActivatedHook);
		}

		/// <summary>
		/// 當視窗被重新激活時訊息處理
		/// </summary>
		/// <param name="hwnd"></param>
		/// <param name="msg"></param>
		/// <param name="wParam"></param>
		/// <param name="lParam"></param>
		/// <param name="handled"></param>
		/// <returns></returns>
		private IntPtr ActivatedHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Custom message number watched by the window hook; any other message passes through
			// untouched.
			if (msg == 0x9112)
			{
				_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FebMainWindowViewModel, new Dictionary<string, object>() {
						{"BrowserActive",null}
				}));
			}
			// Returning zero without setting handled lets default processing continue for every
			// message, including this one.
			return IntPtr.Zero;
		}

		private void OnMessageReceived(KeyDictionary message)
		{
			var dic = message.Value;
			if (dic is not null)
			{
				// Keys are checked in a fixed order and only the first match is acted on, so a
				// message carrying several keys applies just one.
				if (dic.TryGetValue("Close", out _))
				{
					Close();
				}
				else if (dic.TryGetValue("Visibility", out Visibility visibility))
				{
					Visibility = visibility;
				}
				else if (dic.TryGetValue("SetWindowToForeground", out _))
				{
					WindowHelper.SetWindowToForeground(this);
				}
				else if (dic.GetValueOrDefault("ColumnDefinitionMenu") is bool menuRound)
				{
					// 處理左側 Menu 面板的展開和折疊
					var width = menuRound ? 70 : 240; // 根據傳遞的布林值調整寬度
					// Setting width, max and min to one value pins the column so a splitter cannot
					// resize it, e.g. 70 collapsed or 240 expanded.
					ColumnDefinitionMenu.Width = new GridLength(width);
					ColumnDefinitionMenu.MaxWidth = width;
					ColumnDefinitionMenu.MinWidth = width; // 確保寬度一致
				}
				else if (dic.GetValueOrDefault("ColumnDefinitionMetadata") is bool metadataRound)
				{
					// 處理右側 Metadata 面板的展開和折疊
					var width = metadataRound ? 5 : 330; // 根據傳遞的布林值調整寬度
					ColumnDefinitionMetadata.Width = new GridLength(width);
					ColumnDefinitionMetadata.MaxWidth = width;
					ColumnDefinitionMetadata.MinWidth = width; // 確保寬度一致
				}
			}
		}
	}
}
