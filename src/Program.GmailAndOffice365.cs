/*
 * Turns an Outlook MapiMessage into an item in a cloud mailbox. For Gmail it becomes a raw RFC 822
 * message inserted under a label; for Office 365 it becomes a Microsoft Graph message, event or
 * contact. On the Gmail side SaveEmailToGmail is the single path: the Calendar, Contacts and Tasks
 * wrappers only pass it a data type, which prefixes the subject, fills the X-PST headers and picks
 * the HTML heading built by FormatBodyForDataType. On the Office 365 side SendViaOffice365Async
 * first settles on an access token, then routes the message by DetectDataType to a per-type Graph
 * sender. The Graph senders here each open their own HttpClient with a Bearer header and resolve
 * the mailbox base through GetGraphBaseEndpointAsync before posting. Gmail and email failures
 * throw, while calendar and contact failures are logged and return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Aspose.Email.Mapi;

namespace PstEngine
{
    partial class Program
    {
        /// <summary>
        /// Builds the whole RFC 822 text in memory, base64url-encodes it and posts it to Gmail's
        /// messages.insert with one label, so the message is stored in the mailbox without being
        /// sent. Any 2xx returns true. Any other status throws, and the outer catch logs and
        /// rethrows, so a caller never receives false from this method.
        /// </summary>
        private static async Task<bool> SaveEmailToGmail(System.Net.Http.HttpClient client, MapiMessage msg, string destinationFolder, string dataType)
        {
            try
            {
                // The label is resolved before any conversion work, so if it cannot be found or
                // created the save stops before the message is built.
                var labelId = await GetOrCreateGmailLabelAsync(client, destinationFolder);
                
                // The converted MailMessage supplies the recipients, sender, subject and
                // attachments; the body text itself is taken from the MapiMessage through
                // FormatBodyForDataType.
                var mailMsg = msg.ToMailMessage(new MailConversionOptions());
                var rfc822 = new System.Text.StringBuilder();
                
                // Headers
                if (mailMsg.To.Count > 0)
                    rfc822.AppendLine($"To: {string.Join(", ", mailMsg.To.Select(a => a.Address))}");
                // No From header is written when the converted message has no sender, just as no
                // To header is written for an empty recipient list.
                if (mailMsg.From != null)
                    rfc822.AppendLine($"From: {mailMsg.From.Address}");

                string subject = mailMsg.Subject ?? "";
                // The comparison is case-insensitive: "Email" or "EMAIL" leaves the subject alone,
                // while "Calendar" turns "Team sync" into "[Calendar] Team sync". A null subject
                // becomes "[Calendar] " followed by nothing.
                if (dataType.ToLower() != "email")
                {
                    subject = "[" + dataType + "] " + subject;
                }

                rfc822.AppendLine($"Subject: {subject}");

                // The Date header prefers DeliveryTime, then ClientSubmitTime, then the current
                // UTC time. The "R" format gives RFC 1123 text, which the insert call's
                // internalDateSource=dateHeader parameter reads.
                if (msg.DeliveryTime != DateTime.MinValue)
                    rfc822.AppendLine($"Date: {msg.DeliveryTime:R}");
                else if (msg.ClientSubmitTime != DateTime.MinValue)
                    rfc822.AppendLine($"Date: {msg.ClientSubmitTime:R}");
                else
                    rfc822.AppendLine($"Date: {DateTime.UtcNow:R}");

                // Store data type and original message class metadata in the RFC822 headers
                rfc822.AppendLine($"X-PST-Data-Type: {dataType}");
                rfc822.AppendLine($"X-PST-Message-Class: {msg.MessageClass ?? ""}");
                rfc822.AppendLine("MIME-Version: 1.0");

                // Attachments decide the message shape: none gives a single text/html body, one or
                // more gives multipart/mixed with the HTML body as its first part.
                bool hasAttachments = mailMsg.Attachments.Count > 0;
                // The "N" format gives 32 hex digits with no hyphens, so the boundary holds only
                // letters, digits and an underscore and needs no quotes in the Content-Type
                // parameter. It is generated even when the message has no attachments and it goes
                // unused.
                string boundary = "boundary_" + Guid.NewGuid().ToString("N");

                if (hasAttachments)
                {
                    rfc822.AppendLine($"Content-Type: multipart/mixed; boundary={boundary}");
                }
                else
                {
                    rfc822.AppendLine("Content-Type: text/html; charset=UTF-8");
                }
                
                // This blank line ends the top-level headers; everything after it is body.
                rfc822.AppendLine();

                if (hasAttachments)
                {
                    rfc822.AppendLine($"--{boundary}");
                    rfc822.AppendLine("Content-Type: text/html; charset=UTF-8");
                    // The body part is declared 8bit because its text is written as raw
                    // characters, including the non-ASCII headings from FormatBodyForDataType, and
                    // the whole message is UTF-8 encoded below.
                    rfc822.AppendLine("Content-Transfer-Encoding: 8bit");
                    rfc822.AppendLine();
                }

                // The body, formatted for its data type
                rfc822.AppendLine(FormatBodyForDataType(msg, dataType));

                if (hasAttachments)
                {
                    foreach (var attachment in mailMsg.Attachments)
                    {
                        rfc822.AppendLine($"--{boundary}");
                        // The attachment name is placed between quotes as it stands, both in the
                        // Content-Type name parameter and in the Content-Disposition filename.
                        rfc822.AppendLine($"Content-Type: {attachment.ContentType}; name=\"{attachment.Name}\"");
                        rfc822.AppendLine("Content-Transfer-Encoding: base64");
                        rfc822.AppendLine($"Content-Disposition: attachment; filename=\"{attachment.Name}\"");
                        rfc822.AppendLine();
                        
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The attachment's bytes are written into the memory stream and
                            // base64-encoded in full before being wrapped into lines.
                            attachment.Save(ms);
                            string base64 = Convert.ToBase64String(ms.ToArray());
                            // Write base64 in 76-character lines
                            for (int j = 0; j < base64.Length; j += 76)
                            {
                                // Math.Min trims the last slice; a 200-character base64 string,
                                // for example, is written as lines of 76, 76 and 48 characters.
                                rfc822.AppendLine(base64.Substring(j, Math.Min(76, base64.Length - j)));
                            }
                        }
                    }
                    // The delimiter with a trailing "--" closes the multipart body after the last
                    // attachment.
                    rfc822.AppendLine($"--{boundary}--");
                }

                // Base64URL encode the RFC822 message
                string base64Raw = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rfc822.ToString()));
                // Gmail's raw field takes base64url, so padding is trimmed and '+' and '/' become
                // '-' and '_'; for example "ab+/==" becomes "ab-_".
                string base64EncodedStr = base64Raw.TrimEnd('=').Replace('+', '-').Replace('/', '_');

                // labelIds holds the one resolved label, and that label is what files the inserted
                // message under destinationFolder.
                var bodyContent = new { raw = base64EncodedStr, labelIds = new[] { labelId } };
                var requestContent = new System.Net.Http.StringContent(
                    JsonConvert.SerializeObject(bodyContent),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );
                
                // Use Gmail Insert endpoint for migrations (requires gmail.insert scope)
                var response = await client.PostAsync("https://gmail.googleapis.com/gmail/v1/users/me/messages/insert?internalDateSource=dateHeader", requestContent);
                
                // Any 2xx status counts as saved; the response body is not read on success.
                if (response.IsSuccessStatusCode)
                {
                    Logger.LogInfo($"Successfully saved {dataType} to Gmail folder: {destinationFolder}");
                    return true;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The numeric code feeds the log line, the stderr line and the switch below.
                    var statusCode = (int)response.StatusCode;
                    
                    Logger.LogError($"Gmail API insert error - Status: {statusCode} ({response.StatusCode}), Body: {errorContent}");
                    
                    // The code and body also go to standard error behind a fixed GMAIL_API_ERROR
                    // prefix, apart from the logger, so a process reading stderr can pick out the
                    // status.
                    Console.Error.WriteLine($"GMAIL_API_ERROR:{statusCode}:{errorContent}");
                    
                    string friendlyMessage;
                    // 401, 403 and 429 get a fixed message for the user; the 401 one carries the
                    // status, which SendEmailMessageAsync looks for to refresh the token and retry.
                    // Any other status passes the raw response body through.
                    switch(statusCode)
                    {
                        case 401:
                            friendlyMessage = "Authentication failed (401 Unauthorized). Please sign in again with Google.";
                            break;
                        case 403:
                            friendlyMessage = "Insufficient permissions. Please sign out and sign in again to grant insert/modify permissions.";
                            break;
                        case 429:
                            friendlyMessage = "Too many requests. Please wait a moment and try again.";
                            break;
                        default:
                            friendlyMessage = $"Gmail API error ({statusCode}): {errorContent}";
                            break;
                    }
                    
                    // Throwing here rather than returning false means the outer catch logs the
                    // failure a second time and rethrows it unchanged.
                    throw new Exception(friendlyMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error saving {dataType} to Gmail: {ex.Message}");
                // A bare throw keeps the original exception and stack trace, whether it came from
                // the status check above, the label lookup, the conversion or the HTTP call.
                throw;
            }
        }
        
        /// <summary>
        /// Save a calendar event to Gmail as a structured email
        /// </summary>
        private static async Task<bool> SaveCalendarToGmail(System.Net.Http.HttpClient client, MapiMessage msg, string destinationFolder)
        {
            Logger.LogInfo("Saving calendar event to Gmail");
            // The type string is lowercased in FormatBodyForDataType, so "Calendar" selects the
            // calendar heading and the DeliveryTime date line.
            return await SaveEmailToGmail(client, msg, destinationFolder, "Calendar");
        }
        
        /// <summary>
        /// Save a contact to Gmail as a structured email
        /// </summary>
        private static async Task<bool> SaveContactToGmail(System.Net.Http.HttpClient client, MapiMessage msg, string destinationFolder)
        {
            Logger.LogInfo("Saving contact to Gmail");
            // "Contacts" selects the contact heading, which shows the subject as the name and the
            // sender address as the email.
            return await SaveEmailToGmail(client, msg, destinationFolder, "Contacts");
        }

        /// <summary>
        /// Save a task to Gmail as a structured email
        /// </summary>
        private static async Task<bool> SaveTaskToGmail(System.Net.Http.HttpClient client, MapiMessage msg, string destinationFolder)
        {
            Logger.LogInfo("Saving task to Gmail");
            // "Tasks" selects the task heading, which shows DeliveryTime as the due date.
            return await SaveEmailToGmail(client, msg, destinationFolder, "Tasks");
        }
        
        /// <summary>
        /// Format body text based on data type for Calendar/Contacts
        /// </summary>
        private static string FormatBodyForDataType(MapiMessage msg, string dataType)
        {
            var formattedBody = new System.Text.StringBuilder();
            
            // The HTML body is preferred over the plain-text body, and a message with neither gets
            // an empty string instead of null.
            string originalBody = msg.BodyHtml ?? msg.Body ?? "";
            
            // Every known type produces the same pattern: a heading, one or two labelled fields
            // taken from the message, a horizontal rule, then the original body. The lowercase
            // match lets "Contacts" and "contacts" behave the same.
            switch (dataType.ToLower())
            {
                case "calendar":
                    formattedBody.AppendLine("<h3>📅 Calendar Event</h3>");
                    formattedBody.AppendLine($"<p><strong>Subject:</strong> {msg.Subject}</p>");
                    // The date appears only when DeliveryTime is set, in the "F" full date and
                    // time pattern of the current culture.
                    if (msg.DeliveryTime != DateTime.MinValue)
                        formattedBody.AppendLine($"<p><strong>Date:</strong> {msg.DeliveryTime:F}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "contacts":
                    formattedBody.AppendLine("<h3>👤 Contact Information</h3>");
                    formattedBody.AppendLine($"<p><strong>Name:</strong> {msg.Subject}</p>");
                    // The contact's email line comes from the sender address and is skipped when
                    // that address is null or empty.
                    if (!string.IsNullOrEmpty(msg.SenderEmailAddress))
                        formattedBody.AppendLine($"<p><strong>Email:</strong> {msg.SenderEmailAddress}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "tasks":
                    formattedBody.AppendLine("<h3>✅ Task</h3>");
                    formattedBody.AppendLine($"<p><strong>Task:</strong> {msg.Subject}</p>");
                    // Tasks reuse DeliveryTime as the due date, shown only when it is set.
                    if (msg.DeliveryTime != DateTime.MinValue)
                        formattedBody.AppendLine($"<p><strong>Due Date:</strong> {msg.DeliveryTime:F}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "journal":
                    formattedBody.AppendLine("<h3>📔 Journal Entry</h3>");
                    formattedBody.AppendLine($"<p><strong>Title:</strong> {msg.Subject}</p>");
                    // Journal entries take their date from ClientSubmitTime rather than
                    // DeliveryTime.
                    if (msg.ClientSubmitTime != DateTime.MinValue)
                        formattedBody.AppendLine($"<p><strong>Date:</strong> {msg.ClientSubmitTime:F}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "notes":
                    formattedBody.AppendLine("<h3>📝 Note</h3>");
                    formattedBody.AppendLine($"<p><strong>Title:</strong> {msg.Subject}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "post":
                    formattedBody.AppendLine("<h3>📰 Post</h3>");
                    formattedBody.AppendLine($"<p><strong>Title:</strong> {msg.Subject}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "document":
                    formattedBody.AppendLine("<h3>📄 Document</h3>");
                    formattedBody.AppendLine($"<p><strong>Title:</strong> {msg.Subject}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "rssfeed":
                    formattedBody.AppendLine("<h3>📡 RSS Feed Item</h3>");
                    formattedBody.AppendLine($"<p><strong>Title:</strong> {msg.Subject}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                case "distributionlist":
                    formattedBody.AppendLine("<h3>👥 Distribution List</h3>");
                    formattedBody.AppendLine($"<p><strong>List Name:</strong> {msg.Subject}</p>");
                    formattedBody.AppendLine("<hr>");
                    formattedBody.AppendLine(originalBody);
                    break;
                    
                default: // Email
                    // Any type without a case, "email" included, returns the original body with no
                    // heading or rule added.
                    return originalBody;
            }
            
            return formattedBody.ToString();
        }

        /// <summary>
        /// Settles on an access token, then hands the message to a Graph sender chosen by its
        /// detected type and returns that sender's result. Token errors and any exception thrown by
        /// a sender are logged here and rethrown.
        /// </summary>
        private static async Task<bool> SendViaOffice365Async(MapiMessage msg, string targetUserEmail, string tenantId, string clientId, string clientSecret, string refreshToken, string oauthToken, string destinationFolder)
        {
            try
            {
                // The supplied token is the starting value, and it is kept unless a refresh
                // succeeds or it is empty.
                string accessToken = oauthToken;
                
                // If refresh token is provided, use it to get a new access token
                if (!string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret) && !string.IsNullOrEmpty(tenantId))
                {
                    // A refresh is attempted only when the refresh token, client id, client secret
                    // and tenant id are all non-empty.
                    try
                    {
                        var config = new OAuth2Config
                        {
                            ClientId = clientId,
                            ClientSecret = clientSecret,
                            TokenEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token"
                        };
                        config.CodeVerifier = refreshToken;
                        // A successful refresh replaces any supplied token with the new
                        // access_token.
                        var tokenResponse = await TokenManager.RefreshTokenAsync("office365", config);
                        accessToken = tokenResponse.access_token;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Failed to refresh OAuth token: {ex.Message}");
                        // Fall back to client credentials if refresh fails
                        if (string.IsNullOrEmpty(accessToken))
                        {
                            // After a failed refresh, a non-empty supplied token is still used;
                            // GetAccessToken with the tenant, client id and secret runs only when
                            // that token is empty.
                            accessToken = GetAccessToken(tenantId, clientId, clientSecret);
                        }
                    }
                }
                else if (string.IsNullOrEmpty(accessToken))
                {
                    // Without a full set of refresh settings, the supplied token is used directly,
                    // and GetAccessToken runs only when it is empty.
                    accessToken = GetAccessToken(tenantId, clientId, clientSecret);
                }

                // Whichever path was taken, an empty token stops here before any Graph request is
                // made.
                if (string.IsNullOrEmpty(accessToken))
                {
                    throw new Exception("Failed to obtain access token for Office 365");
                }

                // Detect data type and route accordingly
                string dataType = DetectDataType(msg);
                Logger.LogInfo($"Detected data type: {dataType} for message: {msg.Subject}");

                // The type is matched lowercased. "document", "rssfeed", "post" and any
                // unrecognised type all go through SendEmailViaGraphAsync.
                switch (dataType.ToLower())
                {
                    case "calendar":
                        return await SendCalendarEventViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                    
                    case "contacts":
                        return await SendContactViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                    
                    case "tasks":
                        return await SendTaskViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                    
                    case "journal":
                        return await SendJournalViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                    
                    case "notes":
                        return await SendNoteViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                    
                    case "distributionlist":
                        return await SendDistributionListViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                        
                    case "document":
                    case "rssfeed":
                    case "post":
                        // Send as email with item type preserved in body/subject
                        return await SendEmailViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                    
                    default: // Email
                        return await SendEmailViaGraphAsync(msg, accessToken, destinationFolder, targetUserEmail);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Office365 send failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sends a plain-text message with only its subject, body and To recipients through the
        /// signed-in user's sendMail endpoint, which delivers it rather than storing it. CC
        /// recipients and attachments are not included. It returns true on a 2xx and throws with
        /// the response body otherwise.
        /// </summary>
        private static async Task<bool> SendViaGraphApiAsync(MapiMessage msg, string accessToken)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                // Setting the header on the client's defaults makes every request through this
                // client carry the Bearer token.
                client.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                var mailMsg = msg.ToMailMessage(new MailConversionOptions());

                // Json.NET serialises the anonymous objects with their property names as written,
                // giving the {"message": {...}} shape that sendMail takes.
                var message = new
                {
                    message = new
                    {
                        subject = mailMsg.Subject,
                        body = new
                        {
                            contentType = "Text",
                            content = mailMsg.Body ?? ""
                        },
                        toRecipients = mailMsg.To.Select(a => new
                        {
                            emailAddress = new
                            {
                                address = a.Address
                            }
                        }).ToArray()
                    }
                };

                var content = new System.Net.Http.StringContent(
                    JsonConvert.SerializeObject(message),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync(
                    "https://graph.microsoft.com/v1.0/me/sendMail",
                    content
                );

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Graph API error: {error}");
                }
            }
        }

        /// <summary>
        /// The Graph base for the mailbox: /me when the token has a signed-in user, else
        /// /users/{targetUserEmail} (an app-only token).
        /// </summary>
        private static async Task<string> GetGraphBaseEndpointAsync(System.Net.Http.HttpClient client, string targetUserEmail)
        {
            // Check if /me endpoint is accessible (requires user context)
            var canUseMeEndpoint = false;
            // The probe costs one extra GET per call. A non-success status, or any exception
            // swallowed by the empty catch, selects /users/{targetUserEmail}, with the address
            // inserted into the path as given.
            try
            {
                var testResponse = await client.GetAsync("https://graph.microsoft.com/v1.0/me");
                canUseMeEndpoint = testResponse.IsSuccessStatusCode;
            }
            catch { }
                
            // Build endpoint base: use /me if available, otherwise /users/{email}
            return canUseMeEndpoint 
                ? "https://graph.microsoft.com/v1.0/me" 
                : $"https://graph.microsoft.com/v1.0/users/{targetUserEmail}";
        }

        /// <summary>
        /// Stores the message in the target mailbox rather than sending it. For a named folder
        /// other than Inbox, the message is first created in the mailbox's messages collection and
        /// then moved into the resolved folder. A blank or Inbox destination posts it straight into
        /// the Inbox. When a named folder cannot be reached, the method throws instead of falling
        /// back to the Inbox.
        /// </summary>
        private static async Task<bool> SendEmailViaGraphAsync(MapiMessage msg, string accessToken, string destinationFolder, string targetUserEmail)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                var mailMsg = msg.ToMailMessage(new MailConversionOptions());

                // The base is resolved with this same client, so the /me probe uses the same token
                // as the posts below.
                var baseEndpoint = await GetGraphBaseEndpointAsync(client, targetUserEmail);

                // Dictionaries are used so that optional keys such as ccRecipients and attachments
                // can be added only when there is something to send. The body content type follows
                // IsBodyHtml.
                var messageBody = new Dictionary<string, object>
                {
                    ["subject"] = mailMsg.Subject ?? "",
                    ["body"] = new Dictionary<string, string>
                    {
                        ["contentType"] = mailMsg.IsBodyHtml ? "HTML" : "Text",
                        ["content"] = mailMsg.Body ?? ""
                    },
                    ["toRecipients"] = mailMsg.To.Select(a => new Dictionary<string, object>
                    {
                        ["emailAddress"] = new Dictionary<string, string>
                        {
                            ["address"] = a.Address
                        }
                    }).ToArray()
                };

                // Add CC recipients if any
                if (mailMsg.CC != null && mailMsg.CC.Count > 0)
                {
                    // The ccRecipients key is left out entirely when the message has no CC
                    // addresses.
                    messageBody["ccRecipients"] = mailMsg.CC.Select(a => new Dictionary<string, object>
                    {
                        ["emailAddress"] = new Dictionary<string, string>
                        {
                            ["address"] = a.Address
                        }
                    }).ToArray();
                }

                // Add attachments if any
                if (mailMsg.Attachments != null && mailMsg.Attachments.Count > 0)
                {
                    var attachments = new List<Dictionary<string, object>>();
                    foreach (var attachment in mailMsg.Attachments)
                    {
                        // Each attachment is handled on its own: one that fails to save or encode
                        // is logged and skipped, and the rest are still added.
                        try
                        {
                            using (var ms = new MemoryStream())
                            {
                                attachment.Save(ms);
                                var base64 = Convert.ToBase64String(ms.ToArray());
                                
                                // A fileAttachment carries its bytes inline as base64
                                // contentBytes; a missing content type is sent as
                                // application/octet-stream.
                                attachments.Add(new Dictionary<string, object>
                                {
                                    ["@odata.type"] = "#microsoft.graph.fileAttachment",
                                    ["name"] = attachment.Name,
                                    ["contentType"] = attachment.ContentType?.ToString() ?? "application/octet-stream",
                                    ["contentBytes"] = base64
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning($"Failed to add attachment {attachment.Name}: {ex.Message}");
                        }
                    }
                    
                    // When every attachment failed, no attachments key is added and the message is
                    // created without any.
                    if (attachments.Count > 0)
                    {
                        messageBody["attachments"] = attachments.ToArray();
                    }
                }

                // Try to save to custom folder first if specified
                if (!string.IsNullOrWhiteSpace(destinationFolder) && !destinationFolder.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
                {
                    // Every failure inside this block ends in the throw below rather than in the
                    // Inbox path: a non-2xx create, a missing id, an empty folder id, a failed
                    // move or an exception.
                    try
                    {
                        var postMessageContent = new System.Net.Http.StringContent(
                            JsonConvert.SerializeObject(messageBody),
                            System.Text.Encoding.UTF8,
                            "application/json");

                        // Posting to the base's messages collection creates the item without
                        // sending it and returns it with its id.
                        var postResp = await client.PostAsync($"{baseEndpoint}/messages", postMessageContent);
                        if (postResp.IsSuccessStatusCode)
                        {
                            // The response is parsed dynamically only to read its id; a missing id
                            // leaves messageId null.
                            dynamic created = JsonConvert.DeserializeObject(await postResp.Content.ReadAsStringAsync());
                            string messageId = created?.id;
                            if (!string.IsNullOrEmpty(messageId))
                            {
                                // The folder is looked up only after the message was created, so
                                // if the lookup yields no id the created message stays wherever
                                // Graph put it.
                                var folderId = await GetOrCreateMailFolderAsync(client, baseEndpoint, destinationFolder);
                                if (!string.IsNullOrEmpty(folderId))
                                {
                                    var moveBody = new System.Net.Http.StringContent(
                                        JsonConvert.SerializeObject(new
                                        {
                                            destinationId = folderId
                                        }),
                                        System.Text.Encoding.UTF8,
                                        "application/json");

                                    // Only the status of the move decides success; its response
                                    // body is not read.
                                    if ((await client.PostAsync($"{baseEndpoint}/messages/{messageId}/move", moveBody)).IsSuccessStatusCode)
                                    {
                                        Logger.LogInfo($"Email moved to folder: {destinationFolder}");
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Failed to upload to folder {destinationFolder}: {ex.Message}");
                    }
                }

                // If user requested a specific (non-Inbox, non-empty) folder but all attempts failed, fail loudly
                if (!string.IsNullOrWhiteSpace(destinationFolder) && !destinationFolder.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only when the block above did not return true, so a message meant
                    // for a named folder is never put in the Inbox instead.
                    throw new Exception($"Failed to upload message to folder '{destinationFolder}'. See logs for details.");
                }

                // A blank or Inbox folder: the message is created in the Inbox, not sent
                var inboxContent = new System.Net.Http.StringContent(
                    JsonConvert.SerializeObject(messageBody),
                    System.Text.Encoding.UTF8,
                    "application/json");

                // "inbox" is a Graph well-known folder name, so no folder id lookup is needed for
                // this path.
                var inboxResponse = await client.PostAsync($"{baseEndpoint}/mailFolders/inbox/messages", inboxContent);
                
                if (inboxResponse.IsSuccessStatusCode)
                {
                    Logger.LogInfo("Email stored in Inbox via Graph API");
                    return true;
                }
                else
                {
                    // A non-2xx status here throws with the raw response body, unlike the calendar
                    // and contact senders, which return false.
                    var error = await inboxResponse.Content.ReadAsStringAsync();
                    throw new Exception($"Graph API error: {error}");
                }
            }
        }

        /// <summary>
        /// Send calendar event to Office 365 via Microsoft Graph API
        /// </summary>
        private static async Task<bool> SendCalendarEventViaGraphAsync(MapiMessage msg, string accessToken, string calendarName, string targetUserEmail)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                // Builds a Graph event from the message and posts it to the named calendar, or to
                // the default events collection when no calendar id comes back. Every failure,
                // including exceptions, is logged and returns false; nothing is thrown to the
                // caller.
                try
                {
                    // Create calendar event structure
                    var eventPayload = new Dictionary<string, object>
                    {
                        ["subject"] = msg.Subject ?? "Untitled Event",
                        ["body"] = new Dictionary<string, string>
                        {
                            ["contentType"] = "Text",
                            ["content"] = msg.Body ?? ""
                        }
                    };

                    // Set start time
                    DateTime startTime = msg.ClientSubmitTime != DateTime.MinValue ? msg.ClientSubmitTime : DateTime.UtcNow;

                    // The start prefers DeliveryTime over ClientSubmitTime, and uses the current
                    // UTC time when neither is set. A DeliveryTime of 09:30, for example, gives a
                    // start of 09:30 and an end of 10:30.
                    try
                    {
                        if (msg.DeliveryTime != DateTime.MinValue)
                            startTime = msg.DeliveryTime;
                    }
                    catch { }

                    // The end is always the start plus one hour; no duration is read from the
                    // message.
                    DateTime endTime = startTime.AddHours(1); // Default 1-hour duration

                    // Both times are formatted as they stand, with no offset, and labelled "UTC".
                    // A value of 2 p.m., for example, is sent as "...T14:00:00".
                    eventPayload["start"] = new Dictionary<string, string>
                    {
                        ["dateTime"] = startTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["timeZone"] = "UTC"
                    };
                    eventPayload["end"] = new Dictionary<string, string>
                    {
                        ["dateTime"] = endTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["timeZone"] = "UTC"
                    };

                    // Try to extract location from message body
                    string location = null;
                    // The pattern ignores case and captures the rest of the line after
                    // "Location:", "Where:" or "Venue:". For "Where:  Room 4\r\n" it yields "Room
                    // 4" once trimmed, and only the first match is used.
                    try
                    {
                        if (!string.IsNullOrEmpty(msg.Body))
                        {
                            var locationMatch = Regex.Match(msg.Body, @"(?:Location|Where|Venue):\s*([^\r\n]+)", RegexOptions.IgnoreCase);
                            if (locationMatch.Success)
                                location = locationMatch.Groups[1].Value.Trim();
                        }
                    }
                    catch { }

                    // No location key is sent when no match was found.
                    if (!string.IsNullOrEmpty(location))
                    {
                        eventPayload["location"] = new Dictionary<string, string>
                        {
                            ["displayName"] = location
                        };
                    }

                    // Get or create calendar folder
                    string baseEndpoint = await GetGraphBaseEndpointAsync(client, targetUserEmail);
                    // An empty calendar id routes the event to the mailbox's default calendar
                    // through the /events path chosen below.
                    string calendarId = await GetOrCreateCalendarAsync(client, baseEndpoint, calendarName);
                    
                    var content = new System.Net.Http.StringContent(
                        JsonConvert.SerializeObject(eventPayload),
                        System.Text.Encoding.UTF8,
                        "application/json");

                    string endpoint = string.IsNullOrWhiteSpace(calendarId) 
                        ? $"{baseEndpoint}/events"
                        : $"{baseEndpoint}/calendars/{calendarId}/events";

                    var response = await client.PostAsync(endpoint, content);

                    if (response.IsSuccessStatusCode)
                    {
                        Logger.LogInfo($"Calendar event created: {msg.Subject}");
                        return true;
                    }
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        Logger.LogError($"Failed to create calendar event: {error}");
                        // A non-2xx status is logged with its body and reported as false, which
                        // SendViaOffice365Async returns to its caller as is.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error creating calendar event: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Send contact to Office 365 via Microsoft Graph API
        /// </summary>
        private static async Task<bool> SendContactViaGraphAsync(MapiMessage msg, string accessToken, string folderName, string targetUserEmail)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                // Maps the message to a Graph contact: names from DisplayName or Subject, one
                // email from the sender, one phone number from the body, and the whole body as
                // notes. It then posts the contact to the resolved folder or to the default
                // contacts, logging failures and returning false.
                try
                {
                    // Create contact structure
                    var contactPayload = new Dictionary<string, object>
                    {
                        ["givenName"] = msg.DisplayName ?? msg.Subject ?? "Unknown",
                        ["displayName"] = msg.DisplayName ?? msg.Subject ?? "Unknown"
                    };

                    // Add email if available
                    if (!string.IsNullOrEmpty(msg.SenderEmailAddress))
                    {
                        // emailAddresses is an array with a single entry, and its name falls back
                        // to the address when SenderName is null.
                        contactPayload["emailAddresses"] = new[]
                        {
                            new Dictionary<string, string>
                            {
                                ["address"] = msg.SenderEmailAddress,
                                ["name"] = msg.SenderName ?? msg.SenderEmailAddress
                            }
                        };
                    }

                    // Try to extract phone numbers from body
                    if (!string.IsNullOrEmpty(msg.Body))
                    {
                        // Unlike the location pattern, this one is case-sensitive. It captures
                        // digits, spaces, '+', '-' and parentheses after "Phone:", "Tel:" or
                        // "Mobile:", so "Tel: (01) 234-5678" gives "(01) 234-5678". Only the first
                        // match is stored, always as mobilePhone.
                        var phoneMatch = Regex.Match(msg.Body, @"(?:Phone|Tel|Mobile):\s*([+\d \-\(\)]+)");
                        if (phoneMatch.Success)
                        {
                            contactPayload["mobilePhone"] = phoneMatch.Groups[1].Value.Trim();
                        }
                    }

                    // Store notes/body
                    if (!string.IsNullOrEmpty(msg.Body))
                    {
                        // The full body is kept as personalNotes, so text the phone pattern
                        // matched also remains in the notes.
                        contactPayload["personalNotes"] = msg.Body;
                    }

                    // Get or create contact folder
                    string baseEndpoint = await GetGraphBaseEndpointAsync(client, targetUserEmail);
                    // An empty folder id routes the contact to the default contacts collection
                    // through the endpoint chosen below.
                    var contactFolderId = await GetOrCreateContactFolderAsync(client, baseEndpoint, folderName);
                    
                    var content = new System.Net.Http.StringContent(
                        JsonConvert.SerializeObject(contactPayload),
                        System.Text.Encoding.UTF8,
                        "application/json");

                    string endpoint = string.IsNullOrWhiteSpace(contactFolderId)
                        ? $"{baseEndpoint}/contacts"
                        : $"{baseEndpoint}/contactFolders/{contactFolderId}/contacts";

                    // Any 2xx counts as created; the returned contact is not read.
                    var response = await client.PostAsync(endpoint, content);

                    if (response.IsSuccessStatusCode)
                    {
                        Logger.LogInfo($"Contact created: {(msg.DisplayName ?? msg.Subject)}");
                        return true;
                    }
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        Logger.LogError($"Failed to create contact: {error}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error creating contact: {ex.Message}");
                    return false;
                }
            }
        }
    }
}
