/*
 * Sends the app's HTTP requests to its servers and turns the JSON replies into typed results. Most
 * public calls first fill default device and user fields into the caller's dictionary. For the
 * four main API URLs that dictionary is wrapped by ObroLioRequestCrypto; for other URLs, and for
 * every chunk upload, it is box-encrypted into a data field with appid 27. Each request goes
 * through a retry loop that builds a new RestClient per attempt, with an optional cached client
 * certificate and a host pin, and can stop using the system proxy after a proxy failure. Main-API
 * replies are checked for a device-logout code, and callers parse the returned text with Analyze
 * into a CodeMsgModel envelope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Interface;

public static class IFHandle
{
   /// <summary>
   /// Certificate cache shared by all requests; it stays null until a load succeeds, so a failed
   /// load is tried again on the next call.
   /// </summary>
   private static X509Certificate2? Certificate { get; set; }

   /// <summary>
   /// Returns the cached certificate or loads client.pfx from the PFX subdirectory; any exception
   /// yields null without caching, so callers fall back to a path with no certificate.
   /// </summary>
   private static X509Certificate2? TryLoadCertificate()
   {
      try
      {
         if (Certificate != null)
            return Certificate;
         var bytes = File.ReadAllBytes(Path.Combine(AppPathHelper.GetSubdirectory("PFX"), "client.pfx"));
         Certificate = new X509Certificate2(bytes, "YOUR_PFX_PASSWORD");
         return Certificate;
      }
      catch
      {
         return null;
      }
   }

   /// <summary>
   /// Null when no certificate can be loaded, which ExecuteV2RequestAsync uses to choose its
   /// fallback; otherwise the certificate is attached and the message handler is replaced by one
   /// built for the URL's pin host and the chosen proxy mode.
   /// </summary>
   private static RestClientOptions? BuildCertificateOptions(string url, bool useSystemProxy = true)
   {
      var certificate = TryLoadCertificate();
      if (certificate == null)
         return null;
      var pinHost = ObroLioServerTrustValidator.GetPinHostFromUrl(url);
      return new RestClientOptions(url)
      {
         ClientCertificates = new X509CertificateCollection { certificate },
         ConfigureMessageHandler = _ => NetworkConnectivityHelper.CreateSocketsHttpHandler(certificate, useSystemProxy, pinHost)
      };
   }

   /// <summary>
   /// Same handler setup as the certificate variant but without a client certificate; the pin host
   /// is derived from the URL given here.
   /// </summary>
   private static RestClientOptions BuildPlainOptions(string url, bool useSystemProxy = true)
   {
      var pinHost = ObroLioServerTrustValidator.GetPinHostFromUrl(url);
      return new RestClientOptions(url)
      {
         ConfigureMessageHandler = _ => NetworkConnectivityHelper.CreateSocketsHttpHandler(null, useSystemProxy, pinHost)
      };
   }

   /// <summary>
   /// Sends the request up to three times, building a fresh client from the factory on each attempt
   /// so the proxy choice can change. Later attempts first wait 500 ms and refresh the system
   /// proxy. A response that succeeds, or fails for a reason that is not transient, is returned at
   /// once.
   /// </summary>
   private static async Task<RestResponse> ExecuteWithNetworkRetryAsync(Func<bool, RestClientOptions> optionsFactory,
      RestRequest request)
   {
      RestResponse? last = null;
      const int maxAttempts = 3;
      for (var attempt = 0; attempt < maxAttempts; attempt++)
      {
         if (attempt > 0)
         {
            await Task.Delay(500).ConfigureAwait(false);
            NetworkConnectivityHelper.RefreshSystemProxy();
         }

         // Classifies the previous failure (last is null on the first pass); a proxy-related error
         // marks the proxy unusable before the next send.
         var proxyErr = NetworkConnectivityHelper.IsProxyRelatedError(last?.ErrorMessage, last?.ErrorException);
         if (proxyErr)
            NetworkConnectivityHelper.MarkProxyUnusable(last?.ErrorMessage ?? last?.ErrorException?.Message);
         // Trace: attempts 0 and 1 use the system proxy; at attempt 2 the loop stops with the last
         // response unless the previous error was proxy-related, and then the third send goes out
         // with useSystemProxy false.
         var useSystemProxy = attempt < 2 || !proxyErr;
         if (attempt == maxAttempts - 1 && !proxyErr)
            break;

         // The same RestRequest object is sent on every attempt.
         using var client = new RestClient(optionsFactory(useSystemProxy));
         last = await client.ExecuteAsync(request).ConfigureAwait(false);
         if (last.IsSuccessful || !NetworkConnectivityHelper.IsTransientNetworkError(last.ErrorMessage, last.ErrorException))
            return last;
      }

      // Attempt 0 never breaks, so last is set by the time the loop ends.
      return last!;
   }

   /// <summary>
   /// Only these four configured URLs get V2 wrapping, re-login handling and response logging.
   /// </summary>
   private static bool IsMainApi(string url)
   {
      var sv = App.GlobalVariable.ServerVariable;
      return url == sv.api_ssl2 || url == sv.api || url == sv.api_china || url == sv.api_test;
   }

   /// <summary>
   /// Only the api_ssl2 URL is sent with the client certificate.
   /// </summary>
   private static bool UsesClientCertificate(string url)
   {
      return url == App.GlobalVariable.ServerVariable.api_ssl2;
   }

   /// <summary>
   /// Turns the caller's dictionary into the V2 wire form: Wrap combines it with the session key,
   /// key version, uid, device and app version, and each resulting pair is added to the request. A
   /// missing user or device falls back to nulls, "windows" and an empty open_udid.
   /// </summary>
   private static void AddV2Params(RestRequest request, Dictionary<string, object?> dic, bool asQueryString = false)
   {
      var user = App.GlobalVariable.UserInfo;
      var device = App.GlobalVariable.Device;
      var credential = TokenRefreshHelper.GetCredentialSnapshot(user);
      var sessionKey = credential?.SessionKey;
      var skVer = credential?.SkVer;
      var uidV2 = user?.uid_v2;
      var platform = device?.platform ?? "windows";
      var version = $"{Assembly.GetExecutingAssembly().GetName().Version}";
      var openUdid = device?.open_udid ?? string.Empty;
      var appSkey = App.GlobalVariable.ServerVariable.app_skey;

      var ready = ObroLioRequestCrypto.Wrap(
         dic, platform, version, openUdid,
         sessionKey, skVer, uidV2, appSkey);

      var module = dic.TryGetValue("module", out var m) ? $"{m}" : "";
      var crypto = ready.TryGetValue("crypto", out var c) ? $"{c}" : "";
      // The log holds lengths and at most the last six characters of identifiers; for example a
      // uid_v2 of abcdefghij is logged as efghij, and a null one as -.
      ApiV2Diagnostics.Write(
         "REQ module={0} crypto={1} sessionLen={2} sk_ver={3} uidTail={4} open_udidTail={5} fileQuery={6}",
         module, crypto,
         sessionKey?.Length ?? 0,
         skVer ?? "-",
         string.IsNullOrEmpty(uidV2) || uidV2.Length < 6 ? (uidV2 ?? "-") : uidV2[^6..],
         string.IsNullOrEmpty(openUdid) || openUdid.Length < 6 ? (openUdid ?? "-") : openUdid[^6..],
         asQueryString);

      foreach (var kv in ready)
      {
         // Arrays and lists are sent as JSON text, so a list of 1 and 2 goes out as [1,2] instead
         // of the type name that string interpolation would give.
         var valueText = kv.Value is Array || kv.Value is IList
            ? JsonConvert.SerializeObject(kv.Value)
            : $"{kv.Value}";
         // With a file attached the body is multipart, so the parameters go in the query string
         // instead.
         if (asQueryString)
            request.AddQueryParameter(kv.Key, valueText, encode: true);
         else
            request.AddParameter(kv.Key, valueText, encode: true);
      }
   }

   /// <summary>
   /// Forces POST and picks the transport: the certificate URL uses the certificate when it loads
   /// and otherwise sends to the plain api URL without one; every other URL uses plain options.
   /// </summary>
   private static async Task<RestResponse> ExecuteV2RequestAsync(RestRequest request, string url)
   {
      request.Method = Method.Post;

      if (UsesClientCertificate(url))
      {
         var certOptions = BuildCertificateOptions(url);
         if (certOptions == null)
            return await ExecuteWithNetworkRetryAsync(
               useSystemProxy => BuildPlainOptions(App.GlobalVariable.ServerVariable.api, useSystemProxy),
               request).ConfigureAwait(false);

         // The factory rebuilds the options on each attempt; the ! holds because the certificate
         // is cached once it has loaded.
         return await ExecuteWithNetworkRetryAsync(
            useSystemProxy => BuildCertificateOptions(url, useSystemProxy)!,
            request).ConfigureAwait(false);
      }

      return await ExecuteWithNetworkRetryAsync(
         useSystemProxy => BuildPlainOptions(url, useSystemProxy),
         request).ConfigureAwait(false);
   }

   /// <summary>
   /// Logs the module, code and msg of a reply; content that is not JSON keeps code -1 and the raw
   /// text, cut to 200 characters.
   /// </summary>
   private static void LogV2Response(Dictionary<string, object?> dic, string content)
   {
      var module = dic.TryGetValue("module", out var m) ? $"{m}" : "-";
      var code = -1;
      var msg = content ?? "";
      try
      {
         var obj = JObject.Parse(content ?? "");
         code = obj["code"]?.Value<int?>() ?? -1;
         msg = obj["msg"]?.ToString() ?? msg;
      }
      catch
      {
         // keep raw content
      }
      if (msg.Length > 200) msg = msg[..200];
      ApiV2Diagnostics.Write("RESP module={0} code={1} msg={2}", module, code, msg);
   }

   /// <summary>
   /// Returns the content unchanged in every branch; its only effects are a forced re-login and
   /// diagnostics, and nothing runs when refresh is off or the URL is not a main API.
   /// </summary>
   private static async Task<string> HandleV2ResponseAsync(string content, string url, bool allowRefresh)
   {
      if (!allowRefresh || !IsMainApi(url))
         return content;

      if (TokenRefreshHelper.IsDeviceLoggedOut(content))
      {
         var user = App.GlobalVariable.UserInfo;
         // A logout code while no account is signed in (uid_org zero or less) is ignored.
         if (user == null || user.uid_org <= 0)
         {
            ApiV2Diagnostics.Write("Skip relogin: no logged-in account (device logged out code)");
            return content;
         }

         // Before the app has loaded, the logout code is left for startup to handle.
         if (!App.GlobalVariable.IsLoaded)
         {
            ApiV2Diagnostics.Write("Skip relogin: app not loaded yet (startup owns login UX)");
            return content;
         }

         ApiV2Diagnostics.Write("ForceReLogin: device logged out (-10001/-10022)");
         TokenRefreshHelper.ForceReLogin();
         return content;
      }

      // Session and crypto errors are only logged and never trigger ForceReLogin.
      if (TokenRefreshHelper.IsSessionInvalid(content) || TokenRefreshHelper.IsCryptoModeError(content))
      {
         var msg = TokenRefreshHelper.ExtractMsgPublic(content) ?? content;
         if (msg.Length > 200) msg = msg[..200];
         ApiV2Diagnostics.Write("Skip ForceReLogin: session/crypto error without logout, msg={0}", msg);
      }

      return content;
   }

   /// <summary>
   /// Posts dic to url, which defaults to App.GlobalVariable.Api, with an optional file under the
   /// form field name; a filePath that does not exist sends the request without a file. The result
   /// is the body on success, the error message on failure, or the exception message.
   /// </summary>
   public static async Task<string> ApiCertificateRequestAsync(Dictionary<string, object?> dic, string? url = null,
      string? filePath = null, string name = "file", string mediaType = "application/octet-stream",
      bool checkToken = true)
   {
      url ??= App.GlobalVariable.Api;
      try
      {
         var request = new RestRequest { Method = Method.Post };
         var hasFile = filePath != null && File.Exists(filePath);
         if (hasFile)
         {
            request.AlwaysMultipartFormData = true;
            var bytes = await File.ReadAllBytesAsync(filePath!).ConfigureAwait(false);
            var fileName = Path.GetFileName(filePath!);
            request.AddFile(name, bytes, fileName, mediaType);
            ApiV2Diagnostics.Write("REQ file field={0} fileName={1} size={2} contentType={3}",
               name, fileName, bytes.Length, mediaType);
         }

         // Fills default fields into the caller's dictionary in place before it is wrapped or
         // encrypted; keys the caller already set are kept.
         await Task.Run(() => ParamConfigure(dic));

         RestResponse response;
         if (IsMainApi(url))
         {
            // With a file, the V2 parameters move to the query string so the multipart body holds
            // only the file.
            AddV2Params(request, dic, asQueryString: hasFile);
            response = await ExecuteV2RequestAsync(request, url).ConfigureAwait(false);
         }
         else
         {
            // Other URLs get the legacy form: the dictionary as JSON, box-encrypted into data,
            // plus appid 27.
            var entry = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(dic), "YOUR_BOX_ENCRYPTION_KEY");
            request.AddParameter("data", entry, encode: true);
            request.AddParameter("appid", 27, encode: true);
            response = await ExecuteWithNetworkRetryAsync(
               useSystemProxy => BuildPlainOptions(url, useSystemProxy),
               request).ConfigureAwait(false);
         }

         // On failure the caller gets the error message, which may be empty, in place of the body.
         var content = response.IsSuccessful
            ? response.Content ?? ""
            : response.ErrorMessage ?? "";

         if (IsMainApi(url))
         {
            // checkToken gates the re-login handling; the processed text is logged before it is
            // returned.
            var processed = await HandleV2ResponseAsync(content, url, checkToken).ConfigureAwait(false);
            LogV2Response(dic, processed);
            return processed;
         }

         return content;
      }
      catch (Exception e)
      {
         return e.Message;
      }
   }

   /// <summary>
   /// Uploads Windows shell thumbnails of the file at path, the medium, large and extra-large
   /// sizes, together with dic, always to App.GlobalVariable.Api.
   /// </summary>
   public static async Task<string> ApiPostRequestThumbAsync(Dictionary<string, object?> dic, string? path = null,
      string contentType = "image/png", bool allowRefresh = true)
   {
      var url = App.GlobalVariable.Api;
      try
      {

         var request = new RestRequest { Method = Method.Post };
         // Any thumbnail failure is swallowed; parts added before it stay on the request, and the
         // call goes on with the parameters.
         if (path is not null)
            try
            {
               var file = new FileInfo(path);
               var shellFile = ShellFile.FromFilePath(file.FullName);
               shellFile.Thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
               var list = new List<System.Drawing.Bitmap>();
               list.Add(shellFile.Thumbnail.MediumBitmap);
               list.Add(shellFile.Thumbnail.LargeBitmap);
               list.Add(shellFile.Thumbnail.ExtraLargeBitmap);
               var names = new List<string> { "thumb_small", "thumb", "thumb_big" };
               var index = 0;
               list.ForEach(x =>
               {
                  var stream = new MemoryStream();
                  x.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                  // Each thumbnail is saved as BMP; if the stream's backing buffer exceeds 3145728
                  // bytes, both sides are divided by the square root of the size ratio. Example:
                  // 12582912 bytes gives ratio 4 and i = 2, so a 2000x1000 bitmap becomes
                  // 1000x500, about a quarter of the pixels.
                  if (stream.GetBuffer().Length > 3145728)
                  {
                     double i = Math.Sqrt(stream.GetBuffer().Length / 3145728.0);
                     var newBitmap = new System.Drawing.Bitmap(x,
                        new System.Drawing.Size((int)(x.Width / i), (int)(x.Height / i)));
                     stream = new MemoryStream();
                     newBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                  }

                  var buffer = stream.GetBuffer();
                  // index advances once per bitmap, pairing list order with the names; each part
                  // uses the source file's full path as its file name.
                  request.AddFile(names[index++], buffer, file.FullName, contentType);
               });
            }
            catch
            {
            }

         await Task.Run(() => ParamConfigure(dic));

         RestResponse response;
         if (IsMainApi(url))
         {
            // Multipart parts and V2 parameters share the form body here, since asQueryString is
            // false.
            AddV2Params(request, dic, asQueryString: false);
            response = await ExecuteV2RequestAsync(request, url).ConfigureAwait(false);
         }
         else
         {
            var entry = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(dic), "YOUR_BOX_ENCRYPTION_KEY");
            request.AddParameter("data", entry, encode: true);
            request.AddParameter("appid", 27, encode: true);
            response = await ExecuteWithNetworkRetryAsync(
               useSystemProxy => BuildPlainOptions(url, useSystemProxy),
               request).ConfigureAwait(false);
         }

         var content = response.IsSuccessful
            ? response.Content ?? ""
            : response.ErrorMessage ?? "";

         if (IsMainApi(url))
            return await HandleV2ResponseAsync(content, url, allowRefresh).ConfigureAwait(false);

         return content;
      }
      catch (Exception e)
      {
         return e.Message;
      }
   }

   public static async Task<string> ApiPostRequestTranslateAsync(Dictionary<string, object?> dic, string content,
      string from, string to, bool allowRefresh = true)
   {
      var url = App.GlobalVariable.Api;
      try
      {
         var request = new RestRequest { Method = Method.Post };

         await Task.Run(() => ParamConfigure(dic));

         RestResponse response;
         // On a main API, content, from and to are written into dic so they travel inside the
         // wrapped parameters; otherwise they are sent as separate plain form fields beside the
         // encrypted data.
         if (IsMainApi(url))
         {
            dic["content"] = content;
            dic["from"] = from;
            dic["to"] = to;
            AddV2Params(request, dic);
            response = await ExecuteV2RequestAsync(request, url).ConfigureAwait(false);
         }
         else
         {
            request.AddParameter("content", content, encode: true);
            request.AddParameter("from", from, encode: true);
            request.AddParameter("to", to, encode: true);
            var entry = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(dic), "YOUR_BOX_ENCRYPTION_KEY");
            request.AddParameter("data", entry, encode: true);
            request.AddParameter("appid", 27, encode: true);
            response = await ExecuteWithNetworkRetryAsync(
               useSystemProxy => BuildPlainOptions(url, useSystemProxy),
               request).ConfigureAwait(false);
         }

         var contentOut = response.IsSuccessful
            ? response.Content ?? ""
            : response.ErrorMessage ?? "";

         if (IsMainApi(url))
            return await HandleV2ResponseAsync(contentOut, url, allowRefresh).ConfigureAwait(false);

         return contentOut;
      }
      catch (Exception e)
      {
         return e.Message;
      }
   }

   public static async Task<string> ApiPostRequestTranslateV2Async(Dictionary<string, object?> dic, string sid,
      string from, string to, string language, bool allowRefresh = true)
   {
      var url = App.GlobalVariable.Api;
      try
      {
         var request = new RestRequest { Method = Method.Post };

         await Task.Run(() => ParamConfigure(dic));

         RestResponse response;
         if (IsMainApi(url))
         {
            // sid, from, to and language are added only on the main-API path; lang is set to to
            // after ParamConfigure, so any earlier lang, including the default en, is replaced.
            dic["sid"] = sid;
            dic["from"] = from;
            dic["to"] = to;
            dic["language"] = language;
            dic["lang"] = to;
            AddV2Params(request, dic);
            response = await ExecuteV2RequestAsync(request, url).ConfigureAwait(false);
         }
         else
         {
            var entry = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(dic), "YOUR_BOX_ENCRYPTION_KEY");
            request.AddParameter("data", entry, encode: true);
            request.AddParameter("appid", 27, encode: true);
            response = await ExecuteWithNetworkRetryAsync(
               useSystemProxy => BuildPlainOptions(url, useSystemProxy),
               request).ConfigureAwait(false);
         }

         var content = response.IsSuccessful
            ? response.Content ?? ""
            : response.ErrorMessage ?? "";

         if (IsMainApi(url))
            return await HandleV2ResponseAsync(content, url, allowRefresh).ConfigureAwait(false);

         return content;
      }
      catch (Exception e)
      {
         return e.Message;
      }
   }

   /// <summary>
   /// Returns the raw RestResponse so callers can read the body bytes; an exception yields null.
   /// The FB-TOKEN header carries uid_v2 when a user is set.
   /// </summary>
   public static async Task<RestResponse?> ApiPostRequestBytesAsync(Dictionary<string, object?> dic, bool allowRefresh = true)
   {
      var url = App.GlobalVariable.Api;
      try
      {
         var request = new RestRequest { Method = Method.Post };
         if (App.GlobalVariable.UserInfo != null)
            request.AddHeader("FB-TOKEN", App.GlobalVariable.UserInfo.uid_v2);

         await Task.Run(() => ParamConfigure(dic));

         RestResponse response;
         if (IsMainApi(url))
         {
            AddV2Params(request, dic);
            response = await ExecuteV2RequestAsync(request, url).ConfigureAwait(false);
         }
         else
         {
            var entry = JsonEncryption.BoxEncryption(JsonConvert.SerializeObject(dic), "YOUR_BOX_ENCRYPTION_KEY");
            request.AddParameter("data", entry, encode: true);
            request.AddParameter("appid", 27, encode: true);
            response = await ExecuteWithNetworkRetryAsync(
               useSystemProxy => BuildPlainOptions(url, useSystemProxy),
               request).ConfigureAwait(false);
         }

         // The logout check runs only for its side effects; the unmodified response is returned.
         if (IsMainApi(url) & allowRefresh)
         {
            var content = response.IsSuccessful ? response.Content ?? "" : response.ErrorMessage ?? "";
            await HandleV2ResponseAsync(content, url, allowRefresh).ConfigureAwait(false);
         }

         return response;
      }
      catch
      {
         return default;
      }
   }

   /// <summary>
   /// Uploads one chunk of the file at path to the given url, always in the legacy box-encrypted
   /// form with no V2 wrapping or re-login check.
   /// </summary>
   public static async Task<string> ApiPostRequestChunkAsync(Dictionary<string, object?> dic, string url, string path,
      int chunk_index, long chunk_size, string name = "file", string contentType = "application/octet-stream")
   {
      try
      {
         var request = new RestRequest { Method = Method.Post };

         var user = App.GlobalVariable.UserInfo;

         var file = new FileInfo(path);
         var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
         // int times long is computed as long. Example: a 2500-byte file with chunk_size 1000 and
         // chunk_index 2 starts at 2000 and reads a final chunk of 500 bytes; a position past the
         // end gives a negative array size, and the exception's message is returned.
         long position = chunk_index * chunk_size;
         stream.Seek(position, SeekOrigin.Begin);
         var buffer = new byte[chunk_size];
         if (file.Length < position + chunk_size) buffer = new byte[file.Length - position];
         stream.Read(buffer, 0, buffer.Length);
         stream.Close();
         request.AddFile(name, buffer, file.FullName, contentType);
         // ParamConfigure returns the same dictionary it fills, so its result is serialized
         // directly.
         var entry =
            JsonEncryption.BoxEncryption(await Task.Run(() => JsonConvert.SerializeObject(ParamConfigure(dic))),
               "YOUR_BOX_ENCRYPTION_KEY");
         request.AddParameter("data", entry, encode: true);
         request.AddParameter("appid", 27, encode: true);
         RestResponse response = await ExecuteWithNetworkRetryAsync(
            useSystemProxy => BuildPlainOptions(url, useSystemProxy),
            request);
         return response.IsSuccessful ? response.Content ?? "" : response.ErrorMessage ?? "";
      }
      catch (Exception e)
      {
         return e.Message;
      }
   }

   /// <summary>
   /// Adds defaults only for keys dic lacks, so the caller's values win; a null dic is returned as
   /// null, and any failure to add is swallowed.
   /// </summary>
   private static Dictionary<string, object?> ParamConfigure(Dictionary<string, object?> dic)
   {
      void DicInsert(string key, object? value)
      {
         try
         {
            if (dic is not null && dic.ContainsKey(key) is false)
               dic.Add(key, value);
         }
         catch
         {
         }
      }

      DicInsert("lang", "en");
      DicInsert("env", App.GlobalVariable.IsTest ? "test" : "release");
      if (App.GlobalVariable.Device is not null)
      {
         DicInsert("platform", App.GlobalVariable.Device.platform);
         DicInsert("open_udid", App.GlobalVariable.Device.open_udid);
         DicInsert("device_name", App.GlobalVariable.Device.device_name);
         DicInsert("device_model", App.GlobalVariable.Device.device_model);
         DicInsert("platform_version", App.GlobalVariable.Device.platform_version);
      }

      DicInsert("app_version", $"{Assembly.GetExecutingAssembly().GetName().Version}");
      // Current Unix seconds plus 172800 (48 hours): if now is N seconds after 1970, expired_date
      // is N + 172800, sent as text.
      DicInsert("expired_date",
         $"{(int)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1)).TotalSeconds + 172800}");
      // uid carries uid_v2, not uid_org.
      if (App.GlobalVariable.UserInfo is not null)
         DicInsert("uid", App.GlobalVariable.UserInfo.uid_v2);
      return dic;
   }

   /// <summary>
   /// Plain GET (RestRequest's default method) with no certificate, parameters or V2 handling, sent
   /// through the same retry loop.
   /// </summary>
   public static async Task<string> ApiGetRequestAsync(string url)
   {
      try
      {
         var r = new RestRequest();
         RestResponse response = await ExecuteWithNetworkRetryAsync(
            useSystemProxy => BuildPlainOptions(url, useSystemProxy),
            r);
         var content = response.IsSuccessful ? response.Content ?? "" : response.ErrorMessage ?? "";
         return content;
      }
      catch (Exception e)
      {
         return e.Message;
      }
   }

   /// <summary>
   /// Parses the code/msg/data envelope, returns data as T and hands back the whole envelope. Text
   /// that yields no model becomes code -1 with the raw text as msg, so error strings from the
   /// request methods end up there.
   /// </summary>
   public static T? Analyze<T>(string strJson, out CodeMsgModel codeMsg, string name = "")
   {
      CodeMsgModel result = JsonOperation.DeserializeObject<CodeMsgModel>(strJson);
      if (result == null)
         result = new CodeMsgModel
            { code = -1, msg = strJson };
      codeMsg = result;
      // With no name, data's JSON text is deserialized as T; with a name, only that property of an
      // object data is taken.
      if (string.IsNullOrWhiteSpace(name))
         codeMsg.data = JsonOperation.DeserializeObject<T>($"{codeMsg.data}");
      else if (codeMsg.data is JObject jObject)
      {
         var jt = jObject.GetValue(name);
         if (jt != null)
         {
            // A string property is returned as the raw string, so T string works without JSON
            // quotes; for example data {"url":"a"} with name url gives a.
            if (jt is JValue { Type: JTokenType.String } jValue)
               codeMsg.data = jValue.Value;
            else
               codeMsg.data = JsonOperation.DeserializeObject<T>($"{jt}");
         }
      }

      // If the named property is missing, data stays a JObject, and the result is default unless T
      // accepts it.
      if (codeMsg.data is T data)
         return data;
      return default;
   }

   /// <summary>
   /// Builds a success envelope (code 1, msg success) in the shape Analyze reads.
   /// </summary>
   public static string Standard(object data)
   {
      return JsonConvert.SerializeObject(new CodeMsgModel
      {
         code = 1,
         msg = "success",
         data = data
      });
   }
}

/// <summary>
/// Extension form of IFHandle.Analyze (json.Analyze&lt;T&gt;(out msg)); the plain static stays for its using-static callers.
/// </summary>
public static class IFHandleExtensions
{
   public static T? Analyze<T>(this string strJson, out CodeMsgModel codeMsg, string name = "") => IFHandle.Analyze<T>(strJson, out codeMsg, name);
}

/// <summary>
/// Reply envelope read by Analyze and written by Standard; the lower-case names match the JSON
/// keys.
/// </summary>
public class CodeMsgModel
{
   public int code { get; set; }
   public string? msg { get; set; }
   public object? data { get; set; }
}
