/*
 * Builds one connection email for a bucket and sends it through the SendGrid client. The
 * constructor reads the key and both body templates from SecureParamsSingleton.Instance.CyveTro
 * and fills in the bucket's ATMSName and Id, so every message from one instance has the same
 * bodies. SendEmails then calls SendEmail once per address, waiting on each in turn, and returns
 * the addresses that did not come back Accepted.
 */
using IntegrationAPI.Model;
using SendGrid;
using SendGrid.Helpers.Mail;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace IntegrationAPI.Actions
{
    public class EmailActions
    {
        private static string FromEmail = "noreply@connect.example";

        private static string User = "Synchro ATMS Integration";

        private static string EmailSubject = "Connection request from ATMS.now";

        /// <summary>
        /// Used for sandbox testing with localhost:44669
        /// </summary>
        private static string SynchroLink = "http://localhost:44669/";

        private string api;
        public string Api
        {
            get { return api; }
            set { api = value; }
        }
        private string htmlContent;
        private string plainTextContent;

        public EmailActions(IntegrationBucket bucket)
        {
            Api = SecureParamsSingleton.Instance.CyveTro["SendGrid"];
            htmlContent = SecureParamsSingleton.Instance.CyveTro["EmailHTMLContent"];
            // Replace substitutes every occurrence of the placeholder, so a template without it is
            // left unchanged.
            htmlContent = htmlContent.Replace("{AgencyName}", bucket.ATMSName);
            htmlContent = htmlContent.Replace("{BucketGuid}", bucket.Id.ToString());

            plainTextContent = SecureParamsSingleton.Instance.CyveTro["EmailPlainTextContent"];
            plainTextContent = plainTextContent.Replace("{AgencyName}", bucket.ATMSName);
            plainTextContent = plainTextContent.Replace("{BucketGuid}", bucket.Id.ToString());
        }

        /// <summary>
        /// Sends an email with the bucket id value to the synchro users.
        /// The bucket id value is placed in the body of the email.
        /// </summary>
        /// <param name="emails">The emails list to send the bucket id to.</param>
        /// <returns>The list of emails that were unable to be sent to.</returns>
        public IEnumerable<MailAddress> SendEmails(List<MailAddress> emails)
        {
            Logger.LogInfo("Entered EmailActions.SendEmails procedure");
            // Only failures are collected, so an empty input list returns an empty list.
            List<MailAddress> emailsNotSent = new List<MailAddress>();
            foreach (MailAddress email in emails)
            {
                Logger.LogInfo("Trying to send email to " + email.Address.ToString());
                // Reading .Result blocks until this send finishes; an exception from the client
                // comes out here wrapped in an AggregateException and ends the loop, so later
                // addresses are not tried.
                if (SendEmail(email.Address).Result)
                {
                    Logger.LogInfo("Email sent successfully to " + email.Address.ToString());
                }
                else
                {
                    Logger.LogError("Could not send email to " + email.Address);
                    emailsNotSent.Add(email);
                }
            }
            return emailsNotSent;
        }

        private async Task<bool> SendEmail(string toEmail)
        {
            // A new client is built for each message, with its host taken from the SendGridHost
            // app setting.
            var clientApi = new SendGridClient(Api, System.Configuration.ConfigurationManager.AppSettings["SendGridHost"]);
            var from = new EmailAddress(FromEmail, User);
            var to = new EmailAddress(toEmail, User);
            var msg = MailHelper.CreateSingleEmail(from, to, EmailSubject, this.plainTextContent, this.htmlContent);
            // ConfigureAwait(false) keeps the continuation off the caller's context, so the
            // blocking .Result in SendEmails cannot deadlock on a single-threaded context.
            var response = await clientApi.SendEmailAsync(msg).ConfigureAwait(false);
            // Only 202 Accepted counts as sent; any other status, even 200 OK, puts the address in
            // the not-sent list.
            return (response.StatusCode == HttpStatusCode.Accepted);
        }
    }
}
