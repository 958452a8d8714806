/*
 * Wraps the chat platform's HTTP API for the dealer client. Each public method builds a path and
 * query string and passes it to one of the private GET, POST, PUT or DELETE helpers. These helpers
 * attach the escaped access token header, send the request and turn the JSON envelope of code,
 * message and data into a (Success, Message, Data) tuple through ParseResponse or a simpler
 * parser. When a helper runs with autoRefresh, a body code of 401 makes HandleTokenExpiredAsync
 * call RefreshTokenAsync, which stores a new token pair, and then resend the request once; a
 * failed refresh raises the static TokenExpired event. Login goes through PostLoginAsync, which
 * applies extra checks to the returned account, and uploads post the whole file as multipart form
 * data. Network, parse and deserialization exceptions are caught in these methods and turned into
 * a readable message by FormatConnectionError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace HeGuanApp.Services
{
    /// <summary>
    /// HTTP 请求服务
    /// </summary>
    public class HttpService
    {
        /// <summary>
        /// Shared by all JSON requests, login, token refresh and image upload. With the default
        /// completion option, its 30-second limit covers sending the request and buffering the
        /// response body.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Used only by UploadFileAsync and UploadVideoAsync, so a large or slow upload is not cut
        /// off at 30 seconds.
        /// </summary>
        private readonly HttpClient _uploadClient;

        public HttpService()
        {
            _client = new HttpClient();
            // One client instance is reused for every request but the file and video uploads,
            // which are sent as one byte array and take as long as the connection needs.
            _client.Timeout = TimeSpan.FromSeconds(30);
            _uploadClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Evaluated anew on each use, so every request takes whatever AppConfig returns at that
        /// moment. Paths passed to the helpers begin with a slash and are appended directly.
        /// </summary>
        private static string BaseUrl => AppConfig.ImPlatformBaseUrl;
        /// <summary>
        /// Used both to serialize request bodies and to read the data field. Keys are written in
        /// camelCase, read case-insensitively, and null properties are left out. For example,
        /// PauseGroupAsync with a null countdown sends only groupId.
        /// </summary>
        private static readonly JsonSerializerOptions ImJsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Token过期事件
        /// </summary>
        public static event EventHandler? TokenExpired;

        /// <summary>
        /// 刷新访问Token
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            // Any failure, including a network error or a body that is not JSON, ends in the catch
            // and returns false, so callers only ever see true or false.
            try
            {
                // Without a stored refresh token, no request is sent and the refresh fails at
                // once.
                var refreshToken = ServiceLocator.TokenStorage.GetRefreshToken();
                if (string.IsNullOrEmpty(refreshToken))
                {
                    return false;
                }

                // The stored refresh token is sent in the refreshToken header, escaped as the
                // accessToken header is.
                var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/refreshToken");
                request.Headers.Add("refreshToken", Uri.EscapeDataString(refreshToken));
                // The HTTP status is not checked; only the body decides the outcome.
                var response = await _client.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                // responseText 可能被引号包裹 - 去掉最外层的引号
                responseText = responseText.Trim('"');
                
                // Unlike every other endpoint here, this response is read as a bare object with
                // accessToken and refreshToken at the root, not wrapped in code, message and data.
                using var jsonDoc = JsonDocument.Parse(responseText);
                
                var root = jsonDoc.RootElement;
                if (!root.TryGetProperty("accessToken", out var accessEl) || accessEl.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                if (!root.TryGetProperty("refreshToken", out var refreshEl) || refreshEl.ValueKind != JsonValueKind.String)
                {
                    return false;
                }

                var newAccess = accessEl.GetString();
                var newRefresh = refreshEl.GetString();
                // Both tokens must be non-empty strings. If any check fails nothing is saved, so
                // the stored pair is never half-updated.
                if (string.IsNullOrEmpty(newAccess) || string.IsNullOrEmpty(newRefresh))
                {
                    return false;
                }

                // The upload retries read the access token back from TokenStorage after this
                // method returns, so it must be saved before returning true.
                ServiceLocator.TokenStorage.SaveToken(newAccess);
                ServiceLocator.TokenStorage.SaveRefreshToken(newRefresh);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 荷官账号登录（与 im-platform POST /login 一致）
        /// userName=荷官账号（或客服账号代荷官），terminal=0 荷官端 / 1 客服端。
        /// 返回 (成功, 消息, accessToken, refreshToken)
        /// </summary>
        public async Task<(bool Success, string Message, string? AccessToken, string? RefreshToken)> PostKefuLoginAsync(
            string userName, string password, int terminal = 0)
        {
            // Serialized with ImJsonOptions, so the JSON keys are userName, password and terminal;
            // terminal is 0 unless the caller passes another value.
            object request = new
            {
                userName = userName,
                password = password,
                terminal = terminal
            };

            // PostLoginAsync only returns the tokens and does not store them anywhere.
            return await PostLoginAsync("/kefulogin", request);
        }

        public async Task<(bool Success, string Message, List<GroupVo>? Data)> GetGroupListAsync(string token)
        {
            return await GetImPlatformAsync<List<GroupVo>>("/group/list", token, autoRefresh: true);
        }

        public async Task<(bool Success, string Message, GroupVo? Data)> GetGroupByIdAsync(long groupId, string token)
        {
            return await GetImPlatformAsync<GroupVo>($"/group/find/{groupId}", token, autoRefresh: true);
        }

        public async Task<(bool Success, string Message, List<GroupMessageVo>? Data)> GetGroupMessageHistoryAsync(
            long groupId,
            int page,
            int size,
            string token)
        {
            // page and size are sent exactly as given, with no range check. For example, groupId
            // 12, page 1 and size 20 give /message/group/history?groupId=12&page=1&size=20.
            var path = $"/message/group/history?groupId={groupId}&page={page}&size={size}";
            return await GetImPlatformAsync<List<GroupMessageVo>>(path, token, autoRefresh: true);
        }

        public async Task<(bool Success, string Message)> MarkGroupMessagesReadAsync(long groupId, string token)
        {
            // Uses the no-content PUT helper, so only the response code matters and any data in
            // the reply is ignored.
            return await PutImPlatformNoContentAsync($"/message/group/readed?groupId={groupId}", token, autoRefresh: true);
        }

        /// <summary>
        /// 获取当前登录用户资料
        /// </summary>
        public async Task<(bool Success, string Message, UserInfo? Data)> GetUserInfoAsync(string token)
        {
            // A null or empty token returns before any request, so no refresh is attempted either.
            if (string.IsNullOrEmpty(token))
            {
                return (false, "Not logged in", null);
            }

            // Math.Min keeps Substring in range for short tokens; a 6-character token is logged
            // whole.
            Debug.WriteLine($"GetUserInfoAsync token: {token.Substring(0, Math.Min(10, token.Length))}...");

            var result = await GetImPlatformAsync<UserInfo>("/user/self", token, autoRefresh: true);
            
            Debug.WriteLine($"GetUserInfoAsync 结果: Success={result.Success}, Msg={result.Message}, Data={(result.Data != null ? "有值" : "null")}");
            
            return result;
        }

        /// <summary>
        /// 保存当前用户昵称和头像
        /// </summary>
        public async Task<(bool Success, string Message, string? Data)> UpdateUserInfoAsync(UserInfo userInfo, string token)
        {
            // Null fields of userInfo are omitted from the body by ImJsonOptions, so only the
            // fields that are set reach the server.
            return await PutImPlatformAsync<object, string>("/user/update", userInfo, token, autoRefresh: true);
        }

        /// <summary>
        /// 修改当前用户登录密码
        /// </summary>
        public async Task<(bool Success, string Message, string? Data)> ModifyPasswordAsync(ModifyPasswordRequest request, string token)
        {
            return await PutImPlatformAsync<ModifyPasswordRequest, string>("/modifyPwd", request, token, autoRefresh: true);
        }

        /// <summary>
        /// 上传图片到 IM 内容服务（POST /image/upload，multipart/form-data）
        /// </summary>
        /// <param name="filePath">图片本地路径</param>
        /// <param name="token">IM 访问 Token</param>
        /// <param name="isPermanent">true 为永久文件（图片/视频）；false 为临时文件（如音频）</param>
        /// <returns>Success, Message, Data</returns>
        public async Task<(bool Success, string Message, ImageUploadResult? Data)> UploadImageAsync(
            string filePath,
            string? token = null,
            bool isPermanent = true,
            bool withThumb = false)
        {
            // This method sends through _client, so it has the 30-second limit. It makes no 401
            // check, so an expired token comes back from ParseResponse as an ordinary failed code.
            try
            {
                // A missing file returns before any file read or network call.
                if (!File.Exists(filePath))
                {
                    return (false, "文件不存在", null);
                }

                // 读取文件字节
                var fileBytes = await File.ReadAllBytesAsync(filePath);
                var fileName = Path.GetFileName(filePath);
                // The extension is lowercased, so .JPG maps like .jpg. Any extension not listed,
                // such as .gif, is still uploaded but labelled application/octet-stream.
                var extension = Path.GetExtension(filePath).ToLower();
                var mimeType = extension switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    _ => "application/octet-stream"
                };

                // 构造 multipart/form-data
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);

                var form = new MultipartFormDataContent();
                form.Add(fileContent, "file", fileName);
                // bool.ToString gives True or False, so the value is lowercased to send true or
                // false.
                form.Add(new StringContent(isPermanent.ToString().ToLower()), "isPermanent");
                // The thumbSize field is present only when withThumb is set.
                if (withThumb)
                    form.Add(new StringContent("20"), "thumbSize");

                // 添加 accessToken（多种方式）
                // 方式1: Form 参数
                if (!string.IsNullOrEmpty(token))
                {
                    form.Add(new StringContent(token), "accessToken");
                }

                // 创建请求消息
                var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/image/upload");
                requestMessage.Content = form;
                // 方式2: Header
                if (!string.IsNullOrEmpty(token))
                {
                    // The header carries the URL-escaped token, as in every other request, while
                    // the form field above carries it unescaped.
                    requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(token));
                }

                // 发送请求
                var response = await _client.SendAsync(requestMessage);

                var responseText = await response.Content.ReadAsStringAsync();
                Debug.WriteLine($"上传图片响应: {responseText}");
                // token?.Length ?? 0 stops this line from throwing when token is null; in that
                // case the whole Substring call is skipped by the null-conditional operator.
                Debug.WriteLine($"上传图片请求: token={token?.Substring(0, Math.Min(10, token?.Length ?? 0))}");

                // Parsed with the shared envelope rules; data is deserialized into
                // ImageUploadResult.
                return await ParseResponse<ImageUploadResult>(responseText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"上传图片异常: {ex}");
                var msg = FormatConnectionError(ex);
                return (false, msg, null);
            }
        }

        /// <summary>
        /// 与 im-platform LoginVo 对齐；getLoginInfo 响应中可能带 needSubUserLogin
        /// </summary>
        private async Task<(bool Success, string Message, string? AccessToken, string? RefreshToken)> PostLoginAsync(
            string path,
            object body)
        {
            // Serialization runs outside the try, so a body that cannot be serialized throws to
            // the caller instead of becoming a failure tuple.
            var json = JsonSerializer.Serialize(body, ImJsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}{path}");
            requestMessage.Content = content;

            try
            {
                var response = await _client.SendAsync(requestMessage);
                
                var responseText = await response.Content.ReadAsStringAsync();
                Debug.WriteLine($"响应内容长度: {responseText?.Length ?? 0}");

                // This method does its own envelope checks instead of using ParseResponse, because
                // the data object needs the extra login rules below.
                if (string.IsNullOrEmpty(responseText))
                    return (false, "响应为空", null, null);

                using var jsonDoc = JsonDocument.Parse(responseText);
                var root = jsonDoc.RootElement;

                // 标准包装：code + message + data
                if (!root.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number)
                    return (false, "响应格式异常：缺少 code", null, null);

                var code = codeEl.GetInt32();
                var message = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                    ? msgEl.GetString() ?? ""
                    : "";

                // Any code other than 200 fails with the server's message. When that message is
                // missing, a generated text naming the code, such as code=500, is used instead.
                if (code != 200)
                    return (false, string.IsNullOrEmpty(message) ? $"业务错误 code={code}" : message, null, null);

                // data must be a JSON object; null, a string or an array all fail here.
                if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Object)
                    return (false, "成功但 data 无效", null, null);

                // A true needSubUserLogin flag means the account must choose a sub-account. This
                // client refuses that case with an explanatory message.
                if (dataElement.TryGetProperty("needSubUserLogin", out var needSub) && needSub.ValueKind == JsonValueKind.True)
                    return (false, "当前账号为管理员客服，请选择子账号登录。荷官端暂不支持，请在后台改为普通客服或使用客服 PC 端选择子账号登录。", null, null);

                // 核验：登录响应必须包含 heGuanIs=1，否则拒绝
                int? heGuanIs = null;
                // The flag is read from heGuanIs first and from he_guan_is only if the first is
                // missing or not a number. A string value or a missing key leaves it null, and any
                // number other than 1, such as 0 or 2, is rejected.
                if (dataElement.TryGetProperty("heGuanIs", out var hgi) && hgi.ValueKind == JsonValueKind.Number)
                {
                    heGuanIs = hgi.GetInt32();
                }
                else if (dataElement.TryGetProperty("he_guan_is", out var hgi2) && hgi2.ValueKind == JsonValueKind.Number)
                {
                    heGuanIs = hgi2.GetInt32();
                }
                
                if (heGuanIs == null || heGuanIs != 1)
                    return (false, "非荷官账号，无法登录", null, null);

                string? accessToken = null;
                string? refreshToken = null;

                // refreshToken is optional: a missing one still gives success with a null
                // RefreshToken, while a missing or empty accessToken fails below.
                if (dataElement.TryGetProperty("accessToken", out var at) && at.ValueKind == JsonValueKind.String)
                    accessToken = at.GetString();
                if (dataElement.TryGetProperty("refreshToken", out var rt) && rt.ValueKind == JsonValueKind.String)
                    refreshToken = rt.GetString();

                Debug.WriteLine($"登录后 Token: {(string.IsNullOrEmpty(accessToken) ? "无" : "已获取")}");

                if (string.IsNullOrEmpty(accessToken))
                    return (false, "未获取到 accessToken，该账号为管理员客服，请使用子账号流程", null, null);

                return (true, "成功", accessToken, refreshToken);
            }
            catch (Exception ex)
            {
                // Exceptions from JsonDocument.Parse and GetInt32, such as those from an HTML
                // error page or a non-integer code, also land here and are reported through
                // FormatConnectionError.
                Debug.WriteLine($"请求异常: {ex}");
                var msg = FormatConnectionError(ex);
                return (false, msg, null, null);
            }
        }

        /// <summary>
        /// JSON POST helper that sends the body, adds the token header when a token is given, and
        /// reads data as T. All public POST calls here pass autoRefresh true.
        /// </summary>
        private async Task<(bool Success, string Message, T? Data)> PostImPlatformAsync<T>(
            string path,
            object body,
            string? accessToken = null,
            bool autoRefresh = false)
        {
            var json = JsonSerializer.Serialize(body, ImJsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}{path}");
            requestMessage.Content = content;

            // With a null or empty token, the request is sent without an accessToken header at
            // all.
            if (!string.IsNullOrEmpty(accessToken))
            {
                requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(accessToken));
            }

            try
            {
                var response = await _client.SendAsync(requestMessage);
                
                var responseText = await response.Content.ReadAsStringAsync();
                Debug.WriteLine($"响应内容: {responseText}");

                // 检查是否需要刷新 Token
                if (autoRefresh && await HandleTokenExpiredAsync(responseText, () => PostImPlatformAsync<T>(path, body, accessToken, false)))
                {
                    // When a refresh succeeded and the request was resent, this fixed failure goes
                    // to the caller in place of a parsed result, and the caller must repeat the
                    // call itself.
                    return (false, "Token 已刷新，请重试", default);
                }

                return await ParseResponse<T>(responseText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"请求异常: {ex}");
                // A body that is not JSON throws inside HandleTokenExpiredAsync or ParseResponse
                // and also ends here, giving a connection-failure message that carries the
                // parser's text.
                var msg = FormatConnectionError(ex);
                return (false, msg, default);
            }
        }

        /// <summary>
        /// GET counterpart of PostImPlatformAsync with no body; any query string is already part of
        /// path.
        /// </summary>
        private async Task<(bool Success, string Message, T? Data)> GetImPlatformAsync<T>(
            string path,
            string? accessToken,
            bool autoRefresh = false)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}{path}");

            if (!string.IsNullOrEmpty(accessToken))
            {
                requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(accessToken));
            }

            try
            {
                var response = await _client.SendAsync(requestMessage);
                
                var responseText = await response.Content.ReadAsStringAsync();
                Debug.WriteLine($"响应内容: {responseText}");

                // 检查是否需要刷新 Token
                if (autoRefresh && await HandleTokenExpiredAsync(responseText, () => GetImPlatformAsync<T>(path, accessToken, false)))
                {
                    return (false, "Token 已刷新，请重试", default);
                }

                return await ParseResponse<T>(responseText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"请求异常: {ex}");
                var msg = FormatConnectionError(ex);
                return (false, msg, default);
            }
        }

        /// <summary>
        /// T is the body type and TR the type that data is read as. PauseGroupAsync and
        /// ResumeGroupAsync pass object for both and then drop the data.
        /// </summary>
        private async Task<(bool Success, string Message, TR? Data)> PutImPlatformAsync<T, TR>(
            string path,
            T body,
            string accessToken,
            bool autoRefresh = false)
        {
            var json = JsonSerializer.Serialize(body, ImJsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Put, $"{BaseUrl}{path}");
            requestMessage.Content = content;

            if (!string.IsNullOrEmpty(accessToken))
            {
                requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(accessToken));
            }

            try
            {
                var response = await _client.SendAsync(requestMessage);
                
                var responseText = await response.Content.ReadAsStringAsync();
                Debug.WriteLine($"响应内容: {responseText}");

                // 检查是否需要刷新 Token
                if (autoRefresh && await HandleTokenExpiredAsync(responseText, () => PutImPlatformAsync<T, TR>(path, body, accessToken, false)))
                {
                    return (false, "Token 已刷新，请重试", default);
                }

                return await ParseResponse<TR>(responseText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"请求异常: {ex}");
                var msg = FormatConnectionError(ex);
                return (false, msg, default);
            }
        }

        /// <summary>
        /// 处理 Token 过期
        /// </summary>
        private async Task<bool> HandleTokenExpiredAsync(string responseText, Func<Task> retryFunc)
        {
            // Only the code field in the JSON body is examined, never the HTTP status. A 401
            // status whose body says code 200 is therefore not treated as expiry.
            if (string.IsNullOrEmpty(responseText))
            {
                return false;
            }

            // Parse throws on a body that is not JSON. Every caller awaits this inside its own
            // try, so the exception becomes a failure message there.
            using var jsonDoc = JsonDocument.Parse(responseText);
            var root = jsonDoc.RootElement;

            if (!root.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            var code = codeEl.GetInt32();
            // Any code other than 401, including 200 and other errors, returns false so that the
            // caller parses the response normally.
            if (code != 401) // Unauthorized
            {
                return false;
            }

            Debug.WriteLine("Token 已过期，尝试刷新");

            // 尝试刷新 Token
            var refreshSuccess = await RefreshTokenAsync();
            if (!refreshSuccess)
            {
                Debug.WriteLine("Token 刷新失败");
                // Only a failed refresh raises TokenExpired. The caller then parses the original
                // 401 response, which ParseResponse reports as a business error.
                OnTokenExpired();
                return false;
            }

            Debug.WriteLine("Token 刷新成功，重试原请求");
            // The resend is awaited, so the caller returns only after the resent request has
            // finished. Its result cannot be read here because retryFunc is typed as Func<Task>.
            await retryFunc();
            return true;
        }

        /// <summary>
        /// 触发 Token 过期事件
        /// </summary>
        private void OnTokenExpired()
        {
            // TokenExpired is static, so a handler subscribed once hears about failed refreshes
            // from every HttpService instance; the sender is the instance whose refresh failed.
            TokenExpired?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shared envelope parser: it needs a numeric code, treats only 200 as success, and
        /// deserializes data into T with ImJsonOptions.
        /// </summary>
        private async Task<(bool Success, string Message, T? Data)> ParseResponse<T>(string responseText)
        {
            if (string.IsNullOrEmpty(responseText))
            {
                return (false, "响应为空", default);
            }

            using var jsonDoc = JsonDocument.Parse(responseText);
            var root = jsonDoc.RootElement;

            if (!root.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number)
            {
                return (false, "响应格式异常：缺少 code", default);
            }

            var code = codeEl.GetInt32();
            var message = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                ? msgEl.GetString() ?? ""
                : "";

            if (code != 200)
            {
                return (false, string.IsNullOrEmpty(message) ? $"业务错误 code={code}" : message, default);
            }

            // A 200 response with no data property still counts as success with default data. For
            // a reference type T, a data value of JSON null also yields null.
            if (!root.TryGetProperty("data", out var dataElement))
            {
                return (true, "成功", default);
            }

            // Deserialize throws if data does not fit T, for example an object where a string is
            // expected. Every caller runs this inside a try, so the result is a failure tuple.
            var data = JsonSerializer.Deserialize<T>(dataElement.GetRawText(), ImJsonOptions);
            return (true, "成功", data);
        }

        /// <summary>
        /// Also receives JSON and deserialization exceptions from the helpers. Only a refused
        /// connection gets the longer hint naming the configured base URL; every other exception
        /// shows ex.Message.
        /// </summary>
        private static string FormatConnectionError(Exception ex)
        {
            var url = BaseUrl;

            if (IsConnectionRefused(ex))
            {
                return $"无法访问 IM 服务{url}\r\n" +
                       "请在本地运行 changliao-web 的 im-platform，默认端口 9999。" +
                       "或修改程序目录下 appsettings.json 中的 ImPlatformBaseUrl 为实际地址。";
            }

            return $"连接失败：{ex.Message}";
        }

        private static bool IsConnectionRefused(Exception ex)
        {
            // Walks the InnerException chain, because HttpClient puts the SocketException inside
            // an HttpRequestException. A match at any depth returns true.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
                {
                    return true;
                }

                // Fallback for when no SocketException with ConnectionRefused is found: the
                // HttpRequestException message is matched against English wording, ignoring case,
                // or Chinese wording for a refused connection.
                if (current is HttpRequestException &&
                    (current.Message.Contains("actively refused", StringComparison.OrdinalIgnoreCase) ||
                     current.Message.Contains("目标计算机拒绝", StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        #region 游戏轮次结算

        /// <summary>
        /// 荷官本地计算后提交本轮各庄闲 B/P/T，由 im-platform 写入 game.game_round（settleSourceType=CLIENT）。
        /// </summary>
        public async Task<(bool Success, string Message, GameRoundSettleResult? Data)> SettleGameRoundAsync(GameRoundSettleRequest request, string token)
        {
            // The request object is serialized with nulls omitted, and the reply's data is read as
            // GameRoundSettleResult.
            return await PostImPlatformAsync<GameRoundSettleResult>("/game/bet/settle", request, token, autoRefresh: true);
        }

        /// <summary>
        /// 获取群投注汇总记录（左侧玩家面板）
        /// </summary>
        /// <param name="groupId">群ID</param>
        /// <param name="token">访问Token</param>
        /// <param name="pageNum">页码</param>
        /// <param name="pageSize">条数</param>
        /// <param name="roundId">按轮次过滤（可选）</param>
        /// <returns>群投注汇总记录</returns>
        public async Task<(bool Success, string Message, PageResultVo<GroupBetRecordVo>? Data)> GetGroupBetRecordsAsync(
            long groupId, string token, int pageNum = 1, int pageSize = 50, long? roundId = null)
        {
            var url = $"/game/bet/group/{groupId}?pageNum={pageNum}&pageSize={pageSize}";
            // roundId is added only when it has a value. For example, groupId 5 with the defaults
            // and roundId 7 gives /game/bet/group/5?pageNum=1&pageSize=50&roundId=7.
            if (roundId.HasValue) url += $"&roundId={roundId.Value}";
            
            return await GetImPlatformAsync<PageResultVo<GroupBetRecordVo>>(url, token, autoRefresh: true);
        }

        /// <summary>
        /// 获取群投注统计
        /// </summary>
        public async Task<(bool Success, string Message, GameBetStatsVo? Data)> GetGroupBetStatsAsync(
            long groupId, string token, bool excludeRobots = true)
        {
            // excludeRobots is spelled out as lowercase true or false because bool.ToString would
            // give True or False. The round queries below follow the same pattern.
            var path = $"/game/bet/stats/{groupId}?excludeRobots={(excludeRobots ? "true" : "false")}";
            return await GetImPlatformAsync<GameBetStatsVo>(path, token, autoRefresh: true);
        }

        /// <summary>
        /// 获取群当前轮次详情（含结算结果）
        /// </summary>
        public async Task<(bool Success, string Message, GameRoundDetailVo? Data)> GetLatestRoundDetailAsync(
            long groupId, string token, bool excludeRobots = true)
        {
            var path = $"/game/bet/round/latest/{groupId}?excludeRobots={(excludeRobots ? "true" : "false")}";
            return await GetImPlatformAsync<GameRoundDetailVo>(path, token, autoRefresh: true);
        }

        /// <summary>
        /// 按 roundId 获取轮次详情
        /// </summary>
        public async Task<(bool Success, string Message, GameRoundDetailVo? Data)> GetRoundDetailAsync(
            long groupId, long roundId, string token, bool excludeRobots = true)
        {
            // roundId goes in the path and groupId in the query. For example, groupId 5 and
            // roundId 9 give /game/bet/round/9?groupId=5&excludeRobots=true.
            var path = $"/game/bet/round/{roundId}?groupId={groupId}&excludeRobots={(excludeRobots ? "true" : "false")}";
            return await GetImPlatformAsync<GameRoundDetailVo>(path, token, autoRefresh: true);
        }

        /// <summary>
        /// 获取群已结算轮次列表 + 投注明细（合并接口，推荐使用）
        /// </summary>
        public async Task<(bool Success, string Message, PageResultVo<GameRoundListItemVo>? Data)> GetSettledRoundsAsync(
            long groupId, string token, bool excludeRobots = true, int pageNum = 1, int pageSize = 50)
        {
            // Paging defaults to the first page of 50 rows and is passed on unchecked.
            var path = $"/game/bet/settled-rounds/{groupId}?excludeRobots={(excludeRobots ? "true" : "false")}&pageNum={pageNum}&pageSize={pageSize}";
            return await GetImPlatformAsync<PageResultVo<GameRoundListItemVo>>(path, token, autoRefresh: true);
        }

        /// <summary>
        /// 跨轮次路单输入：一次拉取本靴最多 pageSize 条已结算轮次（时间正序），荷官端自行拆庄/闲两条记录。
        /// 不传 shoeNumber 时，服务端按当前进行中轮号落在「靴 × 每靴局数」区间判定当前靴。
        /// </summary>
        /// <param name="shoeNumber">null：服务端按进行中轮次推算当前靴；也可显式指定某一靴</param>
        public async Task<(bool Success, string Message, RoadmapInputVo? Data)> GetRoadmapInputAsync(
            long groupId, string token, int? shoeNumber = null, int pageSize = 200)
        {
            var url = $"/game/bet/roadmap-input/{groupId}?pageSize={pageSize}";
            // shoeNumber is added only when given. With groupId 5 and the defaults, the path is
            // /game/bet/roadmap-input/5?pageSize=200.
            if (shoeNumber != null) url += $"&shoeNumber={shoeNumber.Value}";
            return await GetImPlatformAsync<RoadmapInputVo>(url, token, autoRefresh: true);
        }

        #endregion

        /// <summary>
        /// 发送群消息（文字/图片/文件）
        /// </summary>
        public async Task<(bool Success, string Message, GroupMessageVo? Data)> SendGroupMessageAsync(
            GroupMessageSendRequest request,
            string token)
        {
            return await PostImPlatformAsync<GroupMessageVo>(
                "/message/group/send", request, token, autoRefresh: true);
        }

        /// <summary>
        /// Alias that forwards unchanged to SendGroupMessageAsync, so text and other message kinds
        /// use the same endpoint and request type.
        /// </summary>
        public Task<(bool Success, string Message, GroupMessageVo? Data)> SendGroupTextMessageAsync(
            GroupMessageSendRequest request,
            string token) => SendGroupMessageAsync(request, token);

        public async Task<(bool Success, string Message, GroupMessageVo? Data)> RecallGroupMessageAsync(
            long messageId, string token)
        {
            // Sent as DELETE; any data in the reply is read as a GroupMessageVo.
            return await DeleteImPlatformAsync<GroupMessageVo>($"/message/group/recall/{messageId}", token, autoRefresh: true);
        }

        /// <summary>
        /// 群成员情况（昵称/头像/在线）— RoomMemberNode
        /// </summary>
        public async Task<(bool Success, string Message, List<GroupMemberVo>? Data)> GetGroupMembersAsync(
            long groupId, long version, string token)
        {
            // version is only passed through as a query value; this method does no comparison with
            // it.
            return await GetImPlatformAsync<List<GroupMemberVo>>(
                $"/group/members/{groupId}?version={version}", token, autoRefresh: true);
        }

        /// <summary>
        /// 上传群聊文件（multipart/form-data，字段名：file）
        /// </summary>
        public async Task<(bool Success, string Message, string? Data)> UploadFileAsync(string filePath, string token)
        {
            try
            {
                if (!File.Exists(filePath))
                    return (false, "文件不存在", null);

                // The whole file is read into memory before sending, so memory use grows with file
                // size. The content type is application/octet-stream whatever the extension.
                var fileBytes = await File.ReadAllBytesAsync(filePath);
                var fileName = Path.GetFileName(filePath);
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                var form = new MultipartFormDataContent();
                form.Add(fileContent, "file", fileName);
                if (!string.IsNullOrEmpty(token))
                    form.Add(new StringContent(token), "accessToken");

                var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/file/upload");
                requestMessage.Content = form;
                if (!string.IsNullOrEmpty(token))
                    requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(token));

                // _uploadClient has no timeout, so this await lasts as long as the transfer takes.
                var response = await _uploadClient.SendAsync(requestMessage);
                var responseText = await response.Content.ReadAsStringAsync();
                // This upload always checks for expiry, because no autoRefresh flag exists. The
                // nested call sends the refreshed token and checks again.
                if (await HandleTokenExpiredAsync(responseText, () => UploadFileAsync(filePath, ServiceLocator.TokenStorage.GetToken() ?? token)))
                    return (false, "Token expired, retry", null);
                // ParseFileUploadUrl is used instead of ParseResponse, so data comes back as a
                // string whether the server returns a URL string or an object.
                return ParseFileUploadUrl(responseText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                return (false, FormatConnectionError(ex), null);
            }
        }

        /// <summary>
        /// 上传群聊视频（仅 mp4 / webm / ogg）
        /// </summary>
        public async Task<(bool Success, string Message, UploadVideoResultVo? Data)> UploadVideoAsync(string filePath, string token)
        {
            try
            {
                if (!File.Exists(filePath))
                    return (false, "文件不存在", null);

                var fileBytes = await File.ReadAllBytesAsync(filePath);
                var fileName = Path.GetFileName(filePath);
                // ToLowerInvariant makes .MP4 match .mp4. No extension check is made here, so
                // other files are still sent, labelled application/octet-stream.
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                var mime = ext switch
                {
                    ".mp4" => "video/mp4",
                    ".webm" => "video/webm",
                    ".ogg" => "video/ogg",
                    _ => "application/octet-stream"
                };

                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(mime);

                var form = new MultipartFormDataContent();
                form.Add(fileContent, "file", fileName);
                if (!string.IsNullOrEmpty(token))
                    form.Add(new StringContent(token), "accessToken");

                var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/video/upload");
                requestMessage.Content = form;
                if (!string.IsNullOrEmpty(token))
                    requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(token));

                var response = await _uploadClient.SendAsync(requestMessage);
                var responseText = await response.Content.ReadAsStringAsync();
                // As with file upload, expiry handling here is unconditional and the nested retry
                // sends the refreshed token and also checks for expiry.
                if (await HandleTokenExpiredAsync(responseText, () => UploadVideoAsync(filePath, ServiceLocator.TokenStorage.GetToken() ?? token)))
                    return (false, "Token expired, retry", null);
                // Unlike the file upload, data here is deserialized into UploadVideoResultVo.
                return await ParseResponse<UploadVideoResultVo>(responseText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                return (false, FormatConnectionError(ex), null);
            }
        }

        /// <summary>
        /// 暂停投注
        /// </summary>
        /// <param name="groupId">群组ID</param>
        /// <param name="countdownSeconds">封盘倒计时秒数（可选，null或0表示无倒计时/不限时封盘）</param>
        /// <param name="token">Token</param>
        /// <returns>Success, Message</returns>
        public async Task<(bool Success, string Message)> PauseGroupAsync(long groupId, int? countdownSeconds, string token)
        {
            var body = new
            {
                groupId = groupId,
                countdownSeconds = countdownSeconds
            };

            // ImJsonOptions drops a null countdownSeconds, so groupId 5 with no countdown sends
            // {"groupId":5}, while 0 is sent as "countdownSeconds":0.
            var result = await PutImPlatformAsync<object, object>("/group/pause", body, token, autoRefresh: true);
            // Only the success flag and message are passed on; the data read as object is dropped.
            return (result.Success, result.Message);
        }

        /// <summary>
        /// 恢复投注
        /// </summary>
        /// <param name="groupId">群组ID</param>
        /// <param name="token">Token</param>
        /// <returns>Success, Message</returns>
        public async Task<(bool Success, string Message)> ResumeGroupAsync(long groupId, string token)
        {
            var body = new
            {
                groupId = groupId
            };

            // The body carries only groupId, so the same PUT helper is used with object as both
            // body and data type.
            var result = await PutImPlatformAsync<object, object>("/group/resume", body, token, autoRefresh: true);
            return (result.Success, result.Message);
        }

        /// <summary>
        /// DELETE 请求（用于撤回消息等）
        /// </summary>
        private async Task<(bool Success, string Message, T? Data)> DeleteImPlatformAsync<T>(
            string path,
            string accessToken,
            bool autoRefresh = false)
        {
            // The token header is added the same way as in the other helpers; there is no body.
            var requestMessage = new HttpRequestMessage(HttpMethod.Delete, $"{BaseUrl}{path}");
            if (!string.IsNullOrEmpty(accessToken))
                requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(accessToken));

            try
            {
                var response = await _client.SendAsync(requestMessage);
                var responseText = await response.Content.ReadAsStringAsync();

                // The resend is the same DELETE with autoRefresh off, so a second 401 is parsed as
                // an ordinary error.
                if (autoRefresh && await HandleTokenExpiredAsync(responseText,
                    () => DeleteImPlatformAsync<T>(path, accessToken, false)))
                    return (false, "Token expired, retry", default);

                return await ParseResponse<T>(responseText);
            }
            catch (Exception ex)
            {
                // No debug line is written here; the exception appears only in the returned
                // message.
                return (false, FormatConnectionError(ex), default);
            }
        }

        /// <summary>
        /// 从上传响应中提取 data 字段（兼容字符串 URL 和对象）
        /// </summary>
        private static (bool Success, string Message, string? Data) ParseFileUploadUrl(string responseText)
        {
            if (string.IsNullOrEmpty(responseText))
                return (false, "Empty response", null);

            using var jsonDoc = JsonDocument.Parse(responseText);
            var root = jsonDoc.RootElement;

            // The envelope checks match ParseResponse, but messages are in English and a failed
            // code with no message gives Upload failed.
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number)
                return (false, "Invalid response", null);

            var code = codeEl.GetInt32();
            if (code != 200)
            {
                var message = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                    ? msgEl.GetString() ?? ""
                    : "";
                return (false, string.IsNullOrEmpty(message) ? "Upload failed" : message, null);
            }

            // A 200 response without data is still success, with null data.
            if (!root.TryGetProperty("data", out var dataEl))
                return (true, "OK", null);

            // A string data value, typically a URL, is returned as is.
            if (dataEl.ValueKind == JsonValueKind.String)
                return (true, "OK", dataEl.GetString());

            // Any other data, such as an object, is returned as its raw JSON text for the caller
            // to parse; a number 5 comes back as the string 5.
            return (true, "OK", dataEl.GetRawText());
        }

        /// <summary>
        /// PUT 无泛型响应（仅检查 code == 200）
        /// </summary>
        private async Task<(bool Success, string Message)> PutImPlatformNoContentAsync(
            string path,
            string accessToken,
            bool autoRefresh = false)
        {
            // PUT with no body, used where only the code matters, such as marking group messages
            // read.
            var requestMessage = new HttpRequestMessage(HttpMethod.Put, $"{BaseUrl}{path}");

            if (!string.IsNullOrEmpty(accessToken))
            {
                requestMessage.Headers.Add("accessToken", Uri.EscapeDataString(accessToken));
            }

            try
            {
                var response = await _client.SendAsync(requestMessage);
                var responseText = await response.Content.ReadAsStringAsync();

                // The resend repeats the same PUT with autoRefresh off.
                if (autoRefresh && await HandleTokenExpiredAsync(responseText, () => PutImPlatformNoContentAsync(path, accessToken, false)))
                {
                    return (false, "Token expired, retry");
                }

                return ParseResultCodeOnly(responseText);
            }
            catch (Exception ex)
            {
                var msg = FormatConnectionError(ex);
                return (false, msg);
            }
        }

        /// <summary>
        /// Applies the same code and message checks as ParseResponse but never reads data, so any
        /// data shape in the reply is accepted without a deserialization error.
        /// </summary>
        private static (bool Success, string Message) ParseResultCodeOnly(string responseText)
        {
            if (string.IsNullOrEmpty(responseText))
                return (false, "Empty response");

            using var jsonDoc = JsonDocument.Parse(responseText);
            var root = jsonDoc.RootElement;

            if (!root.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.Number)
                return (false, "Invalid response");

            var code = codeEl.GetInt32();
            var message = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                ? msgEl.GetString() ?? ""
                : "";

            // A failed code with no message gives a text naming the code, for example Error
            // code=403.
            if (code != 200)
                return (false, string.IsNullOrEmpty(message) ? $"Error code={code}" : message);

            return (true, "OK");
        }
    }
}
