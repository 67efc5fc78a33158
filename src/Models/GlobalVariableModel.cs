/*
 * Holds application-wide state: user info, device, API endpoint choice, paging defaults, UI flags
 * and startup events. Several members create their backing object on first read and keep it, so
 * callers share one instance until a setter replaces it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ObroLio.Resources.Models;

public class GlobalVariableModel
{
    public string UserAgent { get; set; }

    private string _roamingPath;

    public UserInfoModel UserInfo { get; set; }
    /// <summary>
    /// Reads through ServerVariable, so it never meets a null ServerVariableModel. It picks
    /// api_test while IsTest is true, otherwise api_ssl2.
    /// </summary>
    public string Api => IsTest ? ServerVariable.api_test : ServerVariable.api_ssl2;
    public bool IsTest { get; set; } //是否是测试

    public bool IsChina { get; set; }
    public int ItemCount { get; set; }
    public int Pagelimit { get; set; }//默认查询记录数

    public int UploadReplaceState { get; set; } //上传文件替换状态
    public int TransferUploadState { get; set; } //文件转移上传进度 1-取消
    public int RegionCount { get; set; } //播放器层数
    public bool NeedPassword { get; set; } = true;//需要密码
    public bool IsDropCollect { get; set; } //拖拽收藏

    public string ChannelUrl { get; set; }
    public bool IsLoaded { get; set; } //是否启动完成

    public List<StartParamModel> StartEvent { get; set; } = new();
    public string RoamingPath
    {
        // Computed once on first read as the roaming application-data folder joined with the
        // current process name. Assigning null makes the next read compute it again.
        get { return _roamingPath ?? (_roamingPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Process.GetCurrentProcess().ProcessName)); }
        set { _roamingPath = value; }
    }

    private DeviceItem _device;
    public DeviceItem Device
    {
        get { return _device; }
        set { _device = value; }
    }
    private ServerVariableModel _serverVariable;
    public ServerVariableModel ServerVariable
    {
        // Created empty on first read. Setting null yields a fresh instance on the next read.
        get { return _serverVariable ?? (_serverVariable = new ServerVariableModel()); }
        set { _serverVariable = value; }
    }

    private SettingModel _settingConstant;
    public SettingModel SettingConstant
    {
        get { return _settingConstant ?? (_settingConstant = new SettingModel()); }
        set { _settingConstant = value; }
    }

    /// <summary>
    /// Unlike ServerVariable and SettingConstant, AudioPlayer, Device and TransferFile are not
    /// created on demand and stay null until assigned.
    /// </summary>
    private PlayerAudioModel _audioPlayer;
    public PlayerAudioModel AudioPlayer
    {
        get { return _audioPlayer; }
        set { _audioPlayer = value; }
    }

    private TransferFileModel _transferFile;
    public TransferFileModel TransferFile
    {
        get { return _transferFile; }
        set { _transferFile = value; }
    }
}
