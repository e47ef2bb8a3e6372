/*
 * Settings that CloudFlareStorageService fills by deserializing a JSON value. The service reads
 * the keys, R2Url as its endpoint and R2Bucket as its bucket.
 */
namespace valdaRia.Core.Storage.Cloudflare.R2
{
    public class CloudFlareStorageSetting
    {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string InBoxPath { get; set; }
        public string OutBoxPath { get; set; }
        public string Region { get; set; }
        public string R2Url { get; set; }
        public string R2Bucket { get; set; }

    }
}
