/*
 * Returned by ATMS.CreateBucket: the stored bucket, which now carries its Guid Id, and the
 * addresses that EmailActions.SendEmails reports as not sent. Failures to create the topic or
 * subscription are only logged and are not reported here.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace IntegrationAPI.API
{
    public class CreateBucketOut
    {
        #region public properties
        /// <summary>
        /// <inheritdoc cref="IntegrationAPI.Model.IntegrationBucket"/>
        /// </summary>
        public IntegrationAPI.Model.IntegrationBucket Bucket { get; set; }
        /// <summary>
        /// <inheritdoc cref="MailAddress"/>
        /// </summary>
        public IEnumerable<MailAddress> EmailsNotSent;
        #endregion

        #region public methods
        public CreateBucketOut()
        {
        }
        #endregion
    }
}
