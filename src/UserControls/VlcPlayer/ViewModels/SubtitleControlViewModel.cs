/*
 * Backs the subtitle control bar: it listens for MessageSentEvent dictionaries addressed to
 * SubtitleControlViewModel and, when one carries a SubtitlePropertyModel, attaches to it.
 * IsTranslated is recomputed on attach and on every change of the model's Item property, from the
 * item's org_subtitle url and language through SubtitleTranslateRules. Button clicks are forwarded
 * unchanged as a SubtitleSwitch message to SubtitleContentViewModel, and unloading detaches from
 * the model and ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using LibVLCSharp.Shared;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class SubtitleControlViewModel : BindableBase
    {
        #region 公共变量
        private readonly IEventAggregator _eventAggregator;

        private readonly IDialogService _dialog;

        /// <summary>
        /// An auto-property with no change notification, assigned in AttachSubtitleProperty.
        /// </summary>
        public Models.SubtitlePropertyModel SubtitleProperty { get; set; }

        private bool _isTranslated;

        /// <summary>
        /// 该字幕是否是翻译后的字幕
        /// </summary>
        public bool IsTranslated
        {
            get => _isTranslated;
            set => SetProperty(ref _isTranslated, value);
        }
        #endregion
        public SubtitleControlViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg =>
            {
                return msg.Key.Equals(PrismManager.SubtitleControlViewModel);
            });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                DetachSubtitleProperty();
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // The parameter is passed on as is: SubtitleContentViewModel treats a string as
                // the widget to open and any other value, null included, as closing the subtitle.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                {
                    { "SubtitleSwitch", p }
                }));
            });
        }

        #region 消息监听

        /// <summary>
        /// 监听来自消息系统的消息
        /// </summary>
        /// <param name="message"></param>
        private void OnMessageReceived(KeyDictionary message)
        {
            Dictionary<string, object>? dic = message.Value;
            if (dic is null)
            {
                return;
            }

            // Messages without a SubtitlePropertyModel are ignored.
            if (dic.GetValueOrDefault("SubtitleProperty") is Models.SubtitlePropertyModel subtitleProperty)
            {
                AttachSubtitleProperty(subtitleProperty);
            }
        }

        private void AttachSubtitleProperty(Models.SubtitlePropertyModel subtitleProperty)
        {
            // Detaching first removes the handler from the previous model and keeps a repeat
            // attach of the same instance from adding a second handler.
            DetachSubtitleProperty();
            SubtitleProperty = subtitleProperty;
            SubtitleProperty.PropertyChanged += OnSubtitlePropertyChanged;
            RefreshIsTranslated();
        }

        private void DetachSubtitleProperty()
        {
            if (SubtitleProperty is not null)
            {
                // The reference itself is not cleared, so SubtitleProperty still points at the old
                // model after unload.
                SubtitleProperty.PropertyChanged -= OnSubtitlePropertyChanged;
            }
        }

        private void OnSubtitlePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Models.SubtitlePropertyModel.Item))
            {
                RefreshIsTranslated();
            }
        }

        private void RefreshIsTranslated()
        {
            Models.OrgSubtitleModel? orgSubtitle = SubtitleProperty?.Item?.org_subtitle;
            // A null item or org_subtitle passes a null url and language to the rule.
            IsTranslated = SubtitleTranslateRules.IsTranslatedSubtitle(orgSubtitle?.url, orgSubtitle?.language);
        }

        #endregion

        #region 命令实现

        /// <summary>
        /// 窗体卸载命令
        /// </summary>
        public DelegateCommand<object> UnloadedCommand { get; set; }

        /// <summary>
        /// 字幕功能切换命令
        /// </summary>
        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
        #endregion
    }
}
