/*
 * Uploads one MAPI item to a target mail store selected by a service name: Gmail, Office 365,
 * generic IMAP or Thunderbird. For Gmail it picks among three paths: IMAP with an app password,
 * the Gmail REST API with an OAuth access token, or a plain Gmail sender. Non-email items are
 * routed to type-specific folders. SendEmailMessageAsync wraps the dispatch in a loop that allows
 * exactly one token refresh and retry after an error that looks like an authentication failure.
 * SendViaGmailApiAsync creates a bearer-authenticated HttpClient and hands it to per-type save
 * helpers. GetOrCreateGmailLabelAsync turns a folder name into a Gmail label ID and falls back to
 * INBOX.
 */
using System;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using Aspose.Email;
using Newtonsoft.Json;
using System.Text;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using System.Net.Mail;
using SkiaSharp;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Mime;

using System.Net.Http;
using System.Net.Http.Headers;

using System.IO.Compression;
using System.Text.Json;
using System.Linq;

namespace PstEngine
{
    partial class Program
    {
        private static async Task<bool> SendEmailMessageAsync(MapiMessage msg, string emailService, string username, string password, string server, string destinationFolder, string tenantId, string clientId, string clientSecret, string port, bool useSSL, bool useOAuth = false, string oauthToken = "", string refreshToken = "")
        {
            // Limits the token-refresh retry to one attempt; once it is set, a second auth error
            // ends the loop.
            bool hasRetried = false;
            // Holds the last caught error so the final wrapping exception can report its message
            // and keep it as the inner exception.
            Exception lastException = null;
            
            while (true)
            {
                try
                {
                    // Matching is case-insensitive, so "Gmail" and "GMAIL" both take the gmail
                    // branch.
                    switch (emailService.ToLower())
                    {
                        case "gmail":
                            // Check if app password is provided - use IMAP instead of API
                            bool useAppPassword = !useOAuth && string.IsNullOrEmpty(oauthToken) && string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(password);
                            // The app-password route applies only when OAuth is off, both tokens
                            // are empty and a password is given. A password of "x" with an empty
                            // refreshToken uses IMAP, but the same password with a non-empty
                            // refreshToken takes the OAuth path below.
                            if (useAppPassword)
                            {
                                Logger.LogInfo("Gmail App Password detected - using IMAP for folder organization");
                                // Determine folder based on data type
                                string dataType = DetectDataType(msg);
                                string targetFolder = destinationFolder;

                                // Only use custom folders for non-email items
                                if (dataType.ToLower() != "email")
                                {
                                    // Calendar, contact and other non-email items get their own
                                    // folder from GetGmailAppPasswordFolder. Plain emails keep
                                    // destinationFolder.
                                    targetFolder = GetGmailAppPasswordFolder(dataType, msg);
                                    Logger.LogInfo($"Organizing {dataType} into folder: {targetFolder}");
                                }

                                return SendViaImapForGmail(msg, username, password, targetFolder);
                            }

                            // Handle OAuth tokens (full or refresh-only)
                            if (useOAuth || !string.IsNullOrEmpty(oauthToken) || !string.IsNullOrEmpty(refreshToken))
                            {
                                // First, try to get an access token from the refresh token
                                string accessToken = oauthToken;
                                // A refresh happens only when no access token was supplied and the
                                // refresh token, client ID and client secret are all present. A
                                // supplied oauthToken is used as is.
                                if (string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
                                {
                                    Logger.LogInfo("Gmail: No access token provided, refreshing using refresh token");
                                    var oauthConfig = new OAuth2Config
                                    {
                                        ClientId = clientId,
                                        ClientSecret = clientSecret,
                                        TokenEndpoint = "https://oauth2.googleapis.com/token",
                                        Scope = "https://mail.google.com/"
                                    };
                                    // The refresh token is placed in CodeVerifier, the field this
                                    // code uses to hand it to TokenManager.RefreshTokenAsync.
                                    oauthConfig.CodeVerifier = refreshToken;
                                    
                                    var tokenResponse = await TokenManager.RefreshTokenAsync("gmail", oauthConfig);
                                    accessToken = tokenResponse.access_token;
                                }
                                
                                if (string.IsNullOrEmpty(accessToken))
                                {
                                    // This message contains none of the auth markers checked in
                                    // the catch, so it is not retried. It ends the loop and is
                                    // rethrown wrapped as "Error sending message".
                                    throw new Exception("Failed to obtain access token for Gmail");
                                }

                                // Determine the target label/folder based on data type
                                string dataType = DetectDataType(msg);
                                string targetFolder = destinationFolder;

                                // For non-email types, route to special folders
                                if (dataType.ToLower() != "email")
                                {
                                    targetFolder = GetGmailAppPasswordFolder(dataType, msg);
                                }

                                // The folder chosen here is passed on, and SendViaGmailApiAsync
                                // then dispatches again on the same detected data type.
                                return await SendViaGmailApiAsync(msg, accessToken, targetFolder);
                            }
                            else
                            {
                                // Reached only when useOAuth is false, both tokens are empty and
                                // the password is empty, because every other combination returned
                                // above.
                                return SendViaGmail(msg, username, password, useOAuth, oauthToken, refreshToken, clientId, clientSecret, destinationFolder);
                            }

                        case "office365":
                            // Office 365 receives the current oauthToken, so after a refresh below
                            // the retried call gets the new access token.
                            return await SendViaOffice365Async(msg, username, tenantId, clientId, clientSecret, refreshToken, oauthToken, destinationFolder);

                        case "imap":
                            return SendViaImap(msg, username, password, server, port, useSSL, useOAuth, oauthToken, refreshToken, clientId, clientSecret, destinationFolder);

                        case "thunderbird":
                            return SendViaThunderbird(msg, destinationFolder);

                        default:
                            // This exception is caught by the catch below. It has no auth marker,
                            // so it is rethrown wrapped in a general Exception.
                            throw new ArgumentException("Unsupported email service: " + emailService);
                    }
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    
                    // Check if it's an authentication error we can recover from
                    bool isAuthError = ex.Message.Contains("401") || 
                                      ex.Message.Contains("Unauthorized") || 
                                      ex.Message.Contains("unauthorized") ||
                                      ex.Message.Contains("Invalid credentials") ||
                                      ex.Message.Contains("UNAUTHENTICATED");
                    
                    // Detection relies on substrings of the exception message. Contains is
                    // case-sensitive, which is why both "Unauthorized" and "unauthorized" are
                    // listed. The retry also needs a refresh token and client credentials.
                    if (isAuthError && !hasRetried && !string.IsNullOrEmpty(refreshToken) && 
                        !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
                    {
                        hasRetried = true;
                        // hasRetried is set before the service check. For imap or thunderbird
                        // neither refresh branch runs, control falls through to the break and the
                        // error is rethrown wrapped without a retry.
                        Logger.LogWarning($"Authentication error detected, attempting to refresh token and retry: {ex.Message}");
                        
                        try
                        {
                            if (emailService.ToLower() == "gmail")
                            {
                                var oauthConfig = new OAuth2Config
                                {
                                    ClientId = clientId,
                                    ClientSecret = clientSecret,
                                    TokenEndpoint = "https://oauth2.googleapis.com/token",
                                    Scope = "https://mail.google.com/"
                                };
                                // This builds the same Google token request as the initial refresh
                                // in the gmail branch.
                                oauthConfig.CodeVerifier = refreshToken;
                                
                                var newToken = await TokenManager.RefreshTokenAsync("gmail", oauthConfig);
                                // Overwriting oauthToken makes the retried gmail pass skip the
                                // app-password route, because oauthToken is now non-empty, and
                                // send through the REST API.
                                oauthToken = newToken.access_token;
                                Logger.LogInfo("Successfully refreshed Gmail token, retrying send");
                                continue; // Retry the loop
                            }
                            else if (emailService.ToLower() == "office365")
                            {
                                var oauthConfig = new OAuth2Config
                                {
                                    ClientId = clientId,
                                    ClientSecret = clientSecret,
                                    TokenEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token"
                                };
                                // The tenant ID is placed in the token endpoint URL. Unlike the
                                // Google request, no scope is set here.
                                oauthConfig.CodeVerifier = refreshToken;

                                var newToken = await TokenManager.RefreshTokenAsync("office365", oauthConfig);
                                oauthToken = newToken.access_token;
                                Logger.LogInfo("Successfully refreshed Office365 token, retrying send");
                                continue; // Retry the loop
                            }
                        }
                        catch (Exception refreshEx)
                        {
                            Logger.LogError($"Failed to refresh token: {refreshEx.Message}");
                            // A failed refresh ends the method here with the original auth error
                            // kept as the inner exception, so the wrapping at the end of the loop
                            // does not run.
                            throw new Exception($"Authentication failed and token refresh failed: {refreshEx.Message}", ex);
                        }
                    }
                    
                    // If we couldn't handle the error, break out of the loop
                    break;
                }
            }
            
            // If we get here, we've either exhausted retries or hit a non-auth error
            throw new Exception($"Error sending message: {lastException.Message}", lastException);
        }

        // Helper method to get or create a Gmail label and return its ID
        private static async Task<string> GetOrCreateGmailLabelAsync(HttpClient client, string labelName)
        {
            // A blank name or any casing of "inbox" maps straight to the system INBOX label
            // without a network call.
            if (string.IsNullOrWhiteSpace(labelName) || labelName.ToUpper() == "INBOX")
            {
                return "INBOX";
            }

            try
            {
                // First, list existing labels
                var listResponse = await client.GetAsync("https://gmail.googleapis.com/gmail/v1/users/me/labels");
                // If listing fails with a non-success status, the method still goes on to try
                // creating the label.
                if (listResponse.IsSuccessStatusCode)
                {
                    var listContent = await listResponse.Content.ReadAsStringAsync();
                    // The response is parsed as untyped dynamic JSON, so a missing labels array
                    // gives null and the match loop is skipped.
                    dynamic labelList = JsonConvert.DeserializeObject(listContent);

                    if (labelList != null && labelList.labels != null)
                    {
                        foreach (var label in labelList.labels)
                        {
                            // Check if this label matches (case-insensitive)
                            if (label.name != null && label.name.ToString().Equals(labelName, StringComparison.OrdinalIgnoreCase))
                            {
                                // The first label whose name matches, ignoring case, wins. A
                                // folder "Contacts" reuses an existing label "contacts" instead of
                                // creating a duplicate.
                                return label.id.ToString();
                            }
                        }
                    }
                }

                // Label doesn't exist, try to create it
                var labelData = new
                {
                    name = labelName,
                    labelListVisibility = "labelShow",
                    messageListVisibility = "show"
                };
                // The visibility settings make a newly created label show in the label list and on
                // messages.
                var labelContent = new StringContent(JsonConvert.SerializeObject(labelData), Encoding.UTF8, "application/json");
                var createResponse = await client.PostAsync("https://gmail.googleapis.com/gmail/v1/users/me/labels", labelContent);

                if (createResponse.IsSuccessStatusCode)
                {
                    var createContent = await createResponse.Content.ReadAsStringAsync();
                    dynamic createdLabel = JsonConvert.DeserializeObject(createContent);
                    // The API returns the new label's ID, which callers use instead of the display
                    // name.
                    return createdLabel.id.ToString();
                }
            }
            catch (Exception ex)
            {
                // Network and parsing errors are logged rather than rethrown, so a label failure
                // never stops the upload.
                Logger.LogWarning($"Failed to resolve or create Gmail label '{labelName}': {ex.Message}");
            }

            // Also reached when creation returns a non-success status, for example when the name
            // is rejected.
            return "INBOX"; // Fallback to INBOX
        }

        private static async Task<bool> SendViaGmailApiAsync(MapiMessage msg, string accessToken, string destinationFolder)
        {
            // The client is disposed when the selected save helper finishes, so the helpers must
            // complete their requests before returning.
            using (var client = new HttpClient())
            {
                // Every request from the helpers carries this bearer token. An expired token shows
                // up as an error that the caller's retry logic can inspect.
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                try
                {
                    // Detect data type and route to appropriate handler
                    string dataType = DetectDataType(msg);
                    Logger.LogInfo($"Processing {dataType} data for Gmail API");

                    switch (dataType.ToLower())
                    {
                        case "calendar":
                            // Calendar, contact and task items go to dedicated helpers that
                            // receive the authenticated client and the destination folder.
                            return await SaveCalendarToGmail(client, msg, destinationFolder);

                        case "contacts":
                            return await SaveContactToGmail(client, msg, destinationFolder);

                        case "tasks":
                            return await SaveTaskToGmail(client, msg, destinationFolder);

                        case "notes":
                        case "journal":
                        case "rssfeed":
                        case "post":
                        case "email":
                        case "distributionlist":
                        // The explicitly listed types behave exactly like default. Each is saved
                        // as a message, with dataType passed along so the helper can tell them
                        // apart.
                        default:
                            // Emails and all other types
                            return await SaveEmailToGmail(client, msg, destinationFolder, dataType);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Gmail API error: {ex.Message}");
                    // A bare throw keeps the original stack trace and message, so the caller can
                    // still find auth markers such as "401" in it.
                    throw;
                }
            }
        }
    }
}
