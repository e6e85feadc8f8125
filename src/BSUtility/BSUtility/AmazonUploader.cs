/*
 * Uploads one local file to an S3 bucket through a single client built from keys and a region
 * name. Failures become a false result rather than an exception.
 */
using System;
using System.Net;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace BSUtility
{
    public class AmazonUploader
    {
        private readonly AmazonS3Client client;

        public AmazonUploader(string accessKeyId, string secretAccessKey, string region)
        {
            client = new AmazonS3Client(accessKeyId, secretAccessKey, RegionEndpoint.GetBySystemName(region));
        }

        public bool sendFileToS3(string localFilePath, string fileNameInS3, string bucketName, string subDirectoryInBucket)
        {
            try
            {
                // The object key joins the subdirectory and file name with a slash, so "logs" and
                // "a.txt" give "logs/a.txt", and an empty subdirectory gives "/a.txt".
                PutObjectRequest request = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = subDirectoryInBucket + "/" + fileNameInS3,
                    FilePath = localFilePath
                };
                PutObjectResponse response = client.PutObject(request);
                // Only HTTP 200 counts as success; any other status returns false without logging.
                return response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                // Every exception, including a bad bucket, bad credentials or a missing local
                // file, is logged and turned into false.
                Log.WriteErrorLog("E @ sendFileToS3 [" + e.ToString() + "]");
                return false;
            }
        }
    }
}
