using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.VlcPlayer.Views;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using ObroLio.ViewModels;

using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ObroLio.Views
{
	/// <summary>
	/// FFmpeg 播放器主視窗 - 與 VLC 版本 PlayerWindow 對應
	/// </summary>
	public partial class PlayerFFmpegWindow : Window
	{
		private readonly IDialogService _dialog;
		private readonly IRegionManager _regionManager;
		private readonly IContainerExtension _container;
		private readonly IEventAggregator _eventAggregator;
		/// <summary>
		/// Set while the Closing cleanup runs; a close request during it is cancelled until the
		/// cleanup finishes or CleanupCancelTimeout has passed.
		/// </summary>
		private bool _isCleaningUp = false;
		private DateTime? _cleaningUpSinceUtc = null;
		private static readonly TimeSpan CleanupCancelTimeout = TimeSpan.FromSeconds(3);
		private bool _forceClose = false;
		/// <summary>
		/// Cached in SourceInitialized; stays zero before that, so handle-based calls made earlier
		/// see no window.
		/// </summary>
		private nint _hwnd = IntPtr.Zero;
		private CancellationTokenSource? _topmostWatchdogCts;

		public PlayerFFmpegWindow(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
		{
			InitializeComponent();
			_container = container;
			_regionManager = regionManager;
			_eventAggregator = eventAggregator;
			_dialog = dialog;
			_eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.PlayerFFmpegWindow));

			SourceInitialized += (_, _) =>
			{
				_hwnd = new WindowInteropHelper(this).Handle;
				if (DataContext is PlayerFFmpegWindowViewModel vm)
				{
					vm.PlayerWindowHandle = _hwnd;
				}
				StartTopmostHangWatchdog();
			};

			// 全視窗鍵盤監聽
			PreviewKeyDown += PlayerFFmpegWindow_PreviewKeyDown;

			Closing += PlayerFFmpegWindow_Closing;

			// 窗口關閉後即刻通知主進程
			Closed += (_, _) =>
			{
				StopTopmostHangWatchdog();
				_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
					PrismManager.PlayerFFmpegWindow,
					new Dictionary<string, object>() {
						{ "Closed", null }
					}));
			};
		}

		private void PlayerFFmpegWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
		{
			// Topmost is dropped on every close attempt, even one that is cancelled below.
			ReleaseTopmost();
			if (_forceClose)
			{
				StopTopmostHangWatchdog();
				return;
			}
			if (_isCleaningUp)
			{
				// If cleanup started more than 3 seconds ago the close goes through, so a stalled
				// cleanup cannot keep the window open for good.
				if (_cleaningUpSinceUtc.HasValue && DateTime.UtcNow - _cleaningUpSinceUtc.Value > CleanupCancelTimeout)
				{
					StopTopmostHangWatchdog();
					return;
				}
				e.Cancel = true;
				return;
			}
			try
			{
				// Disposal errors are ignored so the window still closes.
				if (flyleafHost?.Player != null)
					flyleafHost.Player_Disposed();
			}
			catch (Exception) { }
			StopTopmostHangWatchdog();
		}

		private void PlayerFFmpegWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
		{
			if (IsEmergencyCloseChord(e))
			{
				ForceClosePlayer();
				e.Handled = true;
				return;
			}
			if (e.Key == Key.Escape && App.GlobalVariable.SettingConstant.IsEnableKeys)
			{
				if (DataContext is PlayerFFmpegWindowViewModel vm)
				{
					// 與 VLC 的 ExitFullscreenWindow 行為一致：Esc 也可以退出全螢幕
					if (vm.IsFullScreen)
					{
						vm.IsFullScreen = false;
						e.Handled = true;
						return;
					}
					else if (WindowState == WindowState.Maximized)
					{
						WindowState = WindowState.Normal;
						vm.WindowState = WindowState.Normal;
						// 通知 ViewModel 解除遮罩
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new()
						{
							{ "IsFocusMode", false },
							{ "WindowState", WindowState.Normal }
						}));
						e.Handled = true;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Ctrl+Shift+W：強制關閉播放器（無 Window 可關時的救援組合鍵）
		/// </summary>
		private static bool IsEmergencyCloseChord(KeyEventArgs e)
		{
			// When Alt is held the real key arrives in SystemKey; Alt is then rejected below, so
			// only Ctrl+Shift+W without Alt matches.
			var k = e.Key == Key.System ? e.SystemKey : e.Key;
			return k == Key.W
				&& (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
				&& (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
				&& (Keyboard.Modifiers & ModifierKeys.Alt) == 0;
		}

		private void ForceClosePlayer()
		{
			// Set first so the Closing handler skips the cleanup wait and cancel logic.
			_forceClose = true;
			ReleaseTopmost();
			try
			{
				if (flyleafHost != null && flyleafHost.IsFullScreen)
					flyleafHost.IsFullScreen = false;
			}
			catch { }

			try
			{
				Close();
			}
			catch
			{
				// If Close throws, a close message is posted to the native handle as a fallback.
				User32Class.PostClose(_hwnd);
			}
		}

		private void ReleaseTopmost()
		{
			try { Topmost = false; } catch { }
			// Falls back to a fresh handle lookup when the cached one is not yet set.
			var h = _hwnd != IntPtr.Zero ? _hwnd : new WindowInteropHelper(this).Handle;
			User32Class.ClearWindowTopMost(h);
		}

		/// <summary>
		/// 監視「好像卡死一樣的 topmost」：外部程式在本窗已 deactivated 後重新拉到最上層時，
		/// 只 ClearWindowTopMost / Topmost=false，不強搶焦點。
		/// </summary>
		private void StartTopmostHangWatchdog()
		{
			StopTopmostHangWatchdog();
			_topmostWatchdogCts = new CancellationTokenSource();
			var token = _topmostWatchdogCts.Token;
			// Copied so the background loop keeps the handle it started with.
			var hwnd = _hwnd;
			_ = Task.Run(async () =>
			{
				while (!token.IsCancellationRequested)
				{
					try
					{
						// Polls every 2 seconds; cancelling the token ends the delay and exits the
						// loop.
						await Task.Delay(2000, token).ConfigureAwait(false);
						if (!User32Class.IsWindowTopMost(hwnd))
							continue;

						var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
						try
						{
							// Checks whether the UI thread can still run a queued action; if it
							// does not answer within 1.5 s while the window is topmost, topmost is
							// cleared from this worker thread.
							Application.Current?.Dispatcher?.BeginInvoke(new Action(() => tcs.TrySetResult(true)));
						}
						catch
						{
							tcs.TrySetResult(false);
						}

						var finished = await Task.WhenAny(tcs.Task, Task.Delay(1500, token)).ConfigureAwait(false);
						if (!(finished == tcs.Task
							&& tcs.Task.Status == TaskStatus.RanToCompletion
							&& tcs.Task.Result)
							&& User32Class.IsWindowTopMost(hwnd))
						{
							User32Class.ClearWindowTopMost(hwnd);
						}
					}
					catch (OperationCanceledException)
					{
						break;
					}
					catch
					{
					}
				}
			}, token);
		}

		private void StopTopmostHangWatchdog()
		{
			try
			{
				_topmostWatchdogCts?.Cancel();
				_topmostWatchdogCts?.Dispose();
			}
			catch { }
			_topmostWatchdogCts = null;
		}

		private void OnMessageReceived(KeyDictionary message)
		{
			var dic = message.Value;
			if (dic is not null)
			{
				if (dic.ContainsKey("ForceClose"))
				{
					// Queued rather than called directly because this handler runs on the
					// publisher's thread; the topmost release and native close below act at once
					// in case the dispatcher is stuck.
					Application.Current.Dispatcher.BeginInvoke(new Action(ForceClosePlayer));
					ReleaseTopmost();
					User32Class.PostClose(_hwnd);
					return;
				}
				else if (dic.ContainsKey("Close"))
				{
					Close();
					return;
				}
				else if (dic.ContainsKey("Closing"))
				{
					// 防重入：已在清理中則直接返回
					_eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
					// Unsubscribing before the guard means this window takes no further messages
					// after the first Closing.
					if (_isCleaningUp) return;
					_isCleaningUp = true;
					_cleaningUpSinceUtc = DateTime.UtcNow;
					Application.Current.Dispatcher.InvokeAsync(async () =>
					{
						try
						{
							if (flyleafHost?.Player != null)
							{
								try { flyleafHost.Player.Stop(); } catch (Exception) { }
							}
							if (DataContext is PlayerFFmpegWindowViewModel vm)
							{
								try { vm.CleanupMediaPlayer(); } catch (Exception) { }
							}
							if (flyleafHost != null)
							{
								try
								{
									flyleafHost.Player_Disposed();
								}
								catch (Exception) { }
								// Short pause between releasing the player and disposing the host.
								await Task.Delay(100);
								try
								{
									flyleafHost.Dispose();
								}
								catch (Exception) { }
							}
						}
						catch (Exception) { }
						finally
						{
							// Always reset so a later Closing is no longer cancelled.
							_isCleaningUp = false;
							_cleaningUpSinceUtc = null;
						}
					}, DispatcherPriority.Normal);
					return;
				}
				else if (dic.ContainsKey("Focus"))
				{
					Application.Current.Dispatcher.InvokeAsync(() =>
					{
						Activate();
						var h = new WindowInteropHelper(this).Handle;
						if (h != IntPtr.Zero)
						{
							User32Class.SetForegroundWindow(h);
						}
						Focus();
					}, DispatcherPriority.Normal);
					return;
				}
				else if (dic.ContainsKey("DragMove"))
				{
					// DragMove needs the left button held; without it WPF throws, which is also
					// caught here.
					if (Mouse.LeftButton != MouseButtonState.Pressed) return;
					try { DragMove(); } catch (System.InvalidOperationException) { }
					return;
				}
				else if (dic.GetValueOrDefault("WindowState") is WindowState state)
				{
					WindowState = state;
					if (WindowState == WindowState.Maximized)
					{
						Activate();
						Focus(); 
					}
				}
				else if (dic.GetValueOrDefault("Title") is string title)
				{
					Title = title;
				}
				else if (dic.GetValueOrDefault("Topmost") is bool topmost)
				{
					Topmost = topmost;
				}
				else if (dic.GetValueOrDefault("TrackWidth") is WindowState trackWidth)
				{
					if (trackWidth == WindowState.Maximized) // 直接設定全螢幕使用 HwndSource 無法觸發 FlyleafHost 的 系統Event.KeyDown作用
					{
						// flyleafHost is used without a null check here and in the branches below.
						flyleafHost.IsFullScreen = true;
						Activate();
						Focus();
					}
					else
					{
						flyleafHost.IsFullScreen = false;
						WindowState = WindowState.Normal;
					}
				}
				else if (dic.GetValueOrDefault("PrimaryScreenWidth") is WindowState size)
				{
					if (size == WindowState.Maximized)
					{
						// Caps the size to the primary screen work area before maximizing.
						MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
						MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
						WindowState = size;
					}
					else
					{
						if (flyleafHost.IsFullScreen)
						{
							flyleafHost.IsFullScreen = false;
							// Leaving host fullscreen is the whole action; the window state is not
							// changed in that case.
							return;
						}
						WindowState = size;
					}
				}
				else if (dic.ContainsKey("Hardware"))
				{
					if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
					{
						HwndTarget hwndTarget = hwndSource.CompositionTarget;
						if (hwndTarget != null)
							hwndTarget.RenderMode = RenderMode.Default;
					}
				}
				else if (dic.ContainsKey("Software"))
				{
					if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
					{
						HwndTarget hwndTarget = hwndSource.CompositionTarget;
						if (hwndTarget != null)
							hwndTarget.RenderMode = RenderMode.SoftwareOnly;
					}
				}
				else if (dic.GetValueOrDefault("WidthHeightRatio") is double ratio)
				{
					Application.Current.Dispatcher.InvokeAsync(() =>
					{
						// Shrinks one side to match the ratio, e.g. ratio 1.78 at 800×600 (1.33)
						// sets Height to about 449.
						if (ratio > ActualWidth / ActualHeight)
						{
							Height = ActualWidth / ratio;
						}
						else
						{
							Width = ActualHeight * ratio;
						}
					}, DispatcherPriority.Normal);
				}
				else if (dic.ContainsKey("CtrPlayerView"))
				{
					CtrPlayerView.Content = new PlayerView(_eventAggregator, _dialog)
					{
						DataContext = new PlayerViewModel(_container, _regionManager, _eventAggregator, _dialog, PlayerEngine.FFmpeg)
					};
				}
				else if (dic.ContainsKey("TimeSpan"))
				{
					Application.Current.Dispatcher.InvokeAsync(() =>
					{
						// A missing HideCursor value counts as true.
						if ((dic.GetValueOrDefault("HideCursor") is not bool value || value))
						{
							// 使用者移動滑鼠時，顯示游標目前狀態
							if (flyleafHost.IsFullScreen || (WindowState == WindowState.Maximized && IsActive))
							{
								// flyleafHost 全螢幕等於隱藏游標
								Mouse.OverrideCursor = Cursors.None;
								return;
							}
						}
						// 擁有游標才設定
						if (Mouse.OverrideCursor == Cursors.None)
							Mouse.OverrideCursor = null;
					}, DispatcherPriority.Background);
				}
				else if (dic.GetValueOrDefault("HasTip") is TipType type)
				{

					Application.Current.Dispatcher.InvokeAsync(() =>
					{
						// 避免亂跳 只有被激活下顯示
						if (IsActive)
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
						PrismManager.PlayerViewModel,
						new Dictionary<string, object>() {
						{ "HasTip", type }
						}));
						}
					}, DispatcherPriority.Normal);
				}
			}
		}
	}
}
