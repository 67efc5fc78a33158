/*
 * Hosts a dialog whose content lives in a freshly numbered region. On opening it publishes that
 * region name keyed to AudioPlayerMusiclistView; if a "value" parameter names a view, it navigates
 * the region there, passing all dialog parameters along. While open it handles messages keyed to
 * AudioPlayerMusiclistViewModel that set the title, close the dialog, or navigate the region to
 * another view. StateSwitchCommand either closes the dialog or steps back in the region journal.
 * Closing unsubscribes and publishes an "Unsubscribe" entry for the view.
 */
using System;
using System.Collections.Generic;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels;

internal class AudioPlayerMusiclistViewModel : BindableBase,IDialogAware
{
    public event Action<IDialogResult> RequestClose;
    private readonly IDialogService _dialog;
    private readonly IRegionManager _regionManager;
    private readonly IEventAggregator _eventAggregator;
    private IRegionNavigationJournal _journal;
    private string _title = string.Empty;
    private string RegionName { get; set; }
    
    public DelegateCommand<object> StateSwitchCommand { get; set; }

    public IRegionNavigationJournal Journal
    {
        get => _journal;
        set
        {
            //前后地址一致无需重绘
            if (_journal == value)
            {
                // Reassigning the same journal still notifies bindings; "Return" relies on this
                // after GoBack.
                RaisePropertyChanged();
                return;
            }
            SetProperty(ref _journal,value);
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public AudioPlayerMusiclistViewModel(IEventAggregator eventAggregator,IRegionManager regionManager,IDialogService dialog)
    {
        _dialog = dialog;
        _regionManager = regionManager;
        _eventAggregator = eventAggregator;
        
        //注册消息通信 并定义唤起消息
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, msg => msg.Key.Equals(PrismManager.AudioPlayerMusiclistViewModel));
        
        //状态切换命令
        StateSwitchCommand = new DelegateCommand<object>(p =>
        {
            //关闭视频页面
            if (p.Equals("Close"))
            {
                // "Close" and "Return" are checked independently, and each compares the parameter
                // with Equals.
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            }
            
            //返回
            if (p.Equals("Return"))
            {
                Journal?.GoBack();
                Journal = Journal;
            }
        });
    }

    public bool CanCloseDialog() => true;
    public void OnDialogClosed()
    {
        // Unsubscribing keeps a closed dialog instance from reacting to later messages.
        _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistView,new Dictionary<string, object>
        {
            {"Unsubscribe",null}
        }));
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        RegionName = $"Region{++App.GlobalVariable.RegionCount}";
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistView, new Dictionary<string, object>
        {
            {"RegionName", RegionName}
        }));
            
        //激活区域 单例默认不重绘
        var v = parameters.GetValue<string>("value");
        // Without a "value" parameter the region is named and published but never navigated.
        if (v is not null)
        {
            NavigationParameters n = new();
            foreach (var key in parameters.Keys)
            {
                // Every dialog parameter is copied, including "value" itself.
                n.Add(key,parameters.GetValue<object>(key));
            }
            _regionManager.RequestNavigate(RegionName, v, arg =>
            {
                Journal = arg.Context.NavigationService?.Journal;
            },n);
        }
    }
        
    private void OnMessageReceived(KeyDictionary message)
    {
        if (message.Value is not { } dic) return;
        // Checks run in a fixed order: a message holding both "Title" and "RequestClose" only
        // updates the title. A "RequestClose" entry counts even when its value is null.
        if (dic.GetValueOrDefault("Title") is string v)
        {
            Title = v;
            return;
        }
        if (dic.ContainsKey("RequestClose"))
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            return;
        }

        if (dic.GetValueOrDefault("AudioPlayerNavigation") is string key)
        {
            NavigationParameters p = new();
            foreach (var keyValuePair in dic)
            {
                // All entries are forwarded as navigation parameters, including the
                // "AudioPlayerNavigation" key itself.
                p.Add(keyValuePair.Key,keyValuePair.Value);
            }
            _regionManager.RequestNavigate(RegionName, key, arg =>
            {
                Journal = arg.Context.NavigationService?.Journal;
            },p);
        }
    }
}
