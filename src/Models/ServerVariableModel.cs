/*
 * Holds service endpoints, version values, an update message and a startup key, each starting with
 * a built-in default. ApplyRemote copies a fetched set over them. api_Certificate, api_ssl2 and
 * app_skey fall back to their defaults when unset, and the last two ignore null or empty
 * assignments.
 */
namespace ObroLio.Resources.Models;

public class ServerVariableModel
{
    /// <summary>
    /// ドメイン（初期値は正規のドメイン）
    /// </summary>
    public string api { get; set; } = "https://windows.service-api.example/client";
    /// <summary>
    /// ドメイン（初期値は正規のドメイン）
    /// </summary>
    public string api_china { get; set; } = "https://api.cloud-cn.example/client";
    /// <summary>
    /// ドメイン（初期値は正規のドメイン）
    /// </summary>
    public string api_test { get; set; } = "http://testapi.staging-host.example/client";

    public string api_Certificate
    {
        // Reading a null backing field stores and returns the default, so assigning null brings
        // the default back on the next read.
        get => _api_Certificate ?? (_api_Certificate = "https://appssl.service-api.example/client_ssl");
        set => _api_Certificate = value;
    }

    public string api_ssl2
    {
        get => _api_ssl2 ?? (_api_ssl2 = "https://appssl.service-api.example/client_ssl_encrypt");
        set
        {
            // Null or empty input is ignored and the current value is kept.
            if (!string.IsNullOrEmpty(value))
            {
                _api_ssl2 = value;
            }
        }
    }

    /// <summary>
    /// アプリーバージョン（初期値は正規の数値）
    /// </summary>
    public string min_version { get; set; } = "1.0.0.0";

    /// <summary>
    /// アプリーバージョン（初期値は正規の数値）
    /// </summary>
    public string new_version { get; set; } = "1.0.0.0";

    /// <summary>
    /// 更新メッセージ（初期値は正規の数値）
    /// </summary>
    public string update_message { get; set; } = "";

    /// <summary>
    /// 起動認証用の共有鍵
    /// </summary>
    public string app_skey
    {
        get => _app_skey ?? (_app_skey = "YOUR_APP_SKEY");
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                _app_skey = value;
            }
        }
    }

    private string _api_Certificate;
    private string _api_ssl2;
    private string _app_skey;

    public string certificate_Password
    {
        get => "YOUR_CERTIFICATE_PASSWORD";
        set
        {
        }
    }

    /// <summary>
    /// Copies one member at a time. api, api_china, api_test, both versions and update_message take
    /// the remote value as is, null included. The remote api_Certificate is read through its
    /// getter, so a null there arrives as the default.
    /// </summary>
    public void ApplyRemote(ServerVariableModel remote)
    {
        api = remote.api;
        api_china = remote.api_china;
        api_test = remote.api_test;
        api_Certificate = remote.api_Certificate;
        api_ssl2 = remote.api_ssl2;
        min_version = remote.min_version;
        new_version = remote.new_version;
        update_message = remote.update_message;
        app_skey = remote.app_skey;
    }
}
