using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.VlcPlayer.ViewModels;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleContentView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleContentView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;
        public SubtitleContentView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _eventAggregator = eventAggregator;
            // Only messages keyed to this view reach the handler. The handler runs on the
            // publisher's thread, so publishers must send from the UI thread. The subscription is
            // held weakly.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.SubtitleContentView));
            // The saved position is the bottom margin; it is applied once the view model is attached.
            Loaded += (_, _) =>
            {
                if (DataContext is SubtitleContentViewModel vm)
                    GridSubtitleText.Margin = new(0, 0, 0, vm.SubtitleProperty.Position);
            };
        }
        /// <summary>
        /// 收到消息后数据处理
        /// </summary>
        /// <param name="message"></param>
        private void OnMessageReceived(KeyDictionary message)
        {
            var dir = message.Value;
            if (dir is not null)
            {
                // An "Unsubscribe" key ends all further handling, whatever other keys the message
                // carries.
                if (dir.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }
                // Only a boxed double counts here. An int value is silently ignored.
                if (dir.GetValueOrDefault("SubtitleMargin") is double subtitleMargin)
                {
                    // Shifts the bottom margin and clamps it at 0, e.g. bottom 10 with -25 gives
                    // 0. The other sides are reset to 0.
                    GridSubtitleText.Margin = new(0, 0, 0, GridSubtitleText.Margin.Bottom + subtitleMargin >= 0 ? GridSubtitleText.Margin.Bottom + subtitleMargin : 0);
                    // Kept in the model, so it is saved with the other subtitle settings on unload.
                    if (DataContext is SubtitleContentViewModel vm)
                        vm.SubtitleProperty.Position = GridSubtitleText.Margin.Bottom;
                }
            }
        }
    }
}
