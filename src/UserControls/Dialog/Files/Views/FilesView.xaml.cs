/*
 * Hosts the files dialog's content region and reacts to messages keyed to PrismManager.FilesView.
 * The constructor attaches the injected region manager to this control and subscribes. A message
 * can either remove the subscription or give the Ctr control a region name.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Files.Views;

/// <summary>
/// Interaction logic for FilesView.xaml
/// </summary>
public partial class FilesView : UserControl
{
    public FilesView(IRegionManager regionManager, IEventAggregator eventAggregator)
    {
        InitializeComponent();
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        // Regions declared inside this control are registered with the injected manager rather
        // than one found by walking the visual tree.
        RegionManager.SetRegionManager(this, _regionManager);
        // Runs on the publisher's thread and keeps only a weak reference to the handler; the
        // filter passes only messages addressed to PrismManager.FilesView.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FilesView));
    }

    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is Dictionary<string, object> dic)
        {
            // An "Unsubscribe" key ends the subscription, and any other keys in that message are
            // ignored.
            if (dic.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                return;
            }
            if (dic.GetValueOrDefault("RegionName") is string regionName)
            {
                // Naming Ctr as a region lets later navigation requests place views inside this
                // control.
                RegionManager.SetRegionName(Ctr, regionName);
            }
        }
    }
}
