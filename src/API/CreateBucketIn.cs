/*
 * Holds the input to ATMS.CreateBucket, which throws if the agency id, ATMS name or exchange
 * folder name is empty or contains | or `.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace IntegrationAPI.API
{
    public class CreateBucketIn
    {
        #region public members
        public String ATMSAgencyID;
        public String ATMSName;
        public String SynchroName;
        public String ExchangeFolderName;
        /// <summary>
        /// These addresses are joined with commas into the bucket's Emails and are then sent the
        /// new bucket.
        /// </summary>
        public List<MailAddress> SynchroUserEmails;
        #endregion

        #region public methods
        public CreateBucketIn()
        {
        }
        #endregion
    }
}
