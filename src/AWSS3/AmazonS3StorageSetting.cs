/*
 * Plain settable string properties for S3 settings: bucket name, access and secret keys, region,
 * and inbox and outbox paths.
 */
namespace valdaRia.Core.Storage.AWSS3
{
    public class AmazonS3StorageSetting
    {
        public string BucketName { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string InboxPath { get; set; }
        public string OutboxPath { get; set; }
        public string Region { get; set; }

    }
}
