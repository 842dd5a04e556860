/*
 * Converts an upload request into a PUT for the "SMEV-S3" service at "/" plus the key. Every S3
 * option on the request (ACL, encryption, object lock, tagging, checksums and so on) becomes a
 * header only when it holds a non-default value. Caller-supplied headers and metadata are copied
 * as well, and Content-Type falls back to text/plain. The private helpers do the encoding work:
 * escaping non-ASCII metadata, building the tag string, formatting dates and deriving the
 * customer-key MD5. The shared instance is created lazily and keeps no per-call state.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Amazon.Runtime;
using Amazon.Runtime.Internal.Transform;
using Amazon.Runtime.Internal;

using Amazon.Util;

using Amazon.S3.Internal;
using Amazon.S3.Model.Internal.MarshallTransformations;

namespace Microservices.Smev3Channels.HttpS3API
{
    public class UploadFileRequestMarshaller : IMarshaller<IRequest, UploadFileRequest>, IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        private static UploadFileRequestMarshaller _instance;

        public static UploadFileRequestMarshaller Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new UploadFileRequestMarshaller();
                return _instance;
            }
        }
         
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            // Entry point used by the SDK pipeline. Any request type other than UploadFileRequest
            // throws InvalidCastException.
            return this.Marshall((UploadFileRequest)input);
        }

        public IRequest Marshall(UploadFileRequest uploadFileRequest)
        {
            // Checked before anything is built, so a null or empty key fails with no request
            // produced.
            if (string.IsNullOrEmpty(uploadFileRequest.Key))
                throw new ArgumentException("Key is a required property and must be set before making this call.", "UploadFileRequest.Key");

            IRequest request = new DefaultRequest(uploadFileRequest, "SMEV-S3");
            request.HttpMethod = "PUT";
            // No bucket segment is added. Key "dir/a.xml" becomes path "/dir/a.xml".
            request.ResourcePath = string.Concat("/", uploadFileRequest.Key);

            // NoACL counts as no ACL, so the header is left out.
            if (uploadFileRequest.CannedACL != null && uploadFileRequest.CannedACL != S3CannedACL.NoACL)
                request.Headers.Add("x-amz-acl", uploadFileRequest.CannedACL);

            // Caller headers are set with the indexer, so a name that appears twice keeps the last
            // value.
            foreach (string headerName in uploadFileRequest.Headers.Keys)
            {
                request.Headers[headerName] = uploadFileRequest.Headers[headerName];
            }

            if (!string.IsNullOrEmpty(uploadFileRequest.MD5Digest))
                request.Headers["Content-MD5"] = uploadFileRequest.MD5Digest;

            HeaderACLRequestMarshaller.Marshall(request, uploadFileRequest);

            if (uploadFileRequest.ServerSideEncryptionMethod != null && uploadFileRequest.ServerSideEncryptionMethod != ServerSideEncryptionMethod.None)
                request.Headers.Add("x-amz-server-side-encryption", uploadFileRequest.ServerSideEncryptionMethod);

            if (uploadFileRequest.StorageClass != null)
                request.Headers.Add("x-amz-storage-class", uploadFileRequest.StorageClass);
            if (uploadFileRequest.WebsiteRedirectLocation != null)
                request.Headers.Add("x-amz-website-redirect-location", uploadFileRequest.WebsiteRedirectLocation);
            if (uploadFileRequest.ServerSideEncryptionCustomerMethod != null && uploadFileRequest.ServerSideEncryptionCustomerMethod != ServerSideEncryptionCustomerMethod.None)
                request.Headers.Add("x-amz-server-side-encryption-customer-algorithm", uploadFileRequest.ServerSideEncryptionCustomerMethod);

            // The key MD5 header is sent only alongside a customer key. A supplied MD5 is used as
            // given; otherwise it is computed from the base64 key.
            if (!string.IsNullOrEmpty(uploadFileRequest.ServerSideEncryptionCustomerProvidedKey))
            {
                request.Headers.Add("x-amz-server-side-encryption-customer-key", uploadFileRequest.ServerSideEncryptionCustomerProvidedKey);
                if (!string.IsNullOrEmpty(uploadFileRequest.ServerSideEncryptionCustomerProvidedKeyMD5))
                    request.Headers.Add("x-amz-server-side-encryption-customer-key-MD5", uploadFileRequest.ServerSideEncryptionCustomerProvidedKeyMD5);
                else
                    request.Headers.Add("x-amz-server-side-encryption-customer-key-MD5", ComputeEncodedMD5FromEncodedString(uploadFileRequest.ServerSideEncryptionCustomerProvidedKey));
            }

            if (!string.IsNullOrEmpty(uploadFileRequest.ServerSideEncryptionKeyManagementServiceKeyId))
                request.Headers.Add("x-amz-server-side-encryption-aws-kms-key-id", uploadFileRequest.ServerSideEncryptionKeyManagementServiceKeyId);
            if (!string.IsNullOrEmpty(uploadFileRequest.ServerSideEncryptionKeyManagementServiceEncryptionContext))
                request.Headers.Add("x-amz-server-side-encryption-context", uploadFileRequest.ServerSideEncryptionKeyManagementServiceEncryptionContext);

            if (uploadFileRequest.ObjectLockLegalHoldStatus != null)
                request.Headers.Add("x-amz-object-lock-legal-hold", uploadFileRequest.ObjectLockLegalHoldStatus);
            if (uploadFileRequest.ObjectLockMode != null)
                request.Headers.Add("x-amz-object-lock-mode", uploadFileRequest.ObjectLockMode);
            // DateTime.MinValue marks an unset date. Other values are converted to UTC and written
            // in the yyyy-MM-ddTHH:mm:ss.fffZ form, with milliseconds.
            if (uploadFileRequest.ObjectLockRetainUntilDate != DateTime.MinValue)
                request.Headers.Add("x-amz-object-lock-retain-until-date", ToStringValue(uploadFileRequest.ObjectLockRetainUntilDate, "yyyy-MM-dd\\THH:mm:ss.fff\\Z"));

           if (uploadFileRequest.RequestPayer != null)
                request.Headers.Add("x-amz-request-payer", uploadFileRequest.RequestPayer);

            // Tags Key "a"/Value "1" and Key "b"/Value "x y" produce "a=1&b=x%20y".
            if (uploadFileRequest.TagSet.Count > 0)
                request.Headers.Add("x-amz-tagging", TagSetToQueryString(uploadFileRequest.TagSet));

            if (!string.IsNullOrEmpty(uploadFileRequest.ExpectedBucketOwner))
                request.Headers.Add("x-amz-expected-bucket-owner", uploadFileRequest.ExpectedBucketOwner);
            // Sent only when true, as the lowercase text "true".
            if (uploadFileRequest.BucketKeyEnabled)
                request.Headers.Add("x-amz-server-side-encryption-bucket-key-enabled", uploadFileRequest.BucketKeyEnabled.ToString().ToLower());

            if (uploadFileRequest.ChecksumAlgorithm != null)
                request.Headers.Add("x-amz-sdk-checksum-algorithm", uploadFileRequest.ChecksumAlgorithm);
            if (uploadFileRequest.ChecksumCRC32 != null)
                request.Headers.Add("x-amz-checksum-crc32", uploadFileRequest.ChecksumCRC32);
            if (uploadFileRequest.ChecksumCRC32C != null)
                request.Headers.Add("x-amz-checksum-crc32c", uploadFileRequest.ChecksumCRC32C);
            if (uploadFileRequest.ChecksumSHA1 != null)
                request.Headers.Add("x-amz-checksum-sha1", uploadFileRequest.ChecksumSHA1);
            if (uploadFileRequest.ChecksumSHA256 != null)
                request.Headers.Add("x-amz-checksum-sha256", uploadFileRequest.ChecksumSHA256);

            // Each metadata entry becomes a header of the same name. With the SDK's Unicode
            // metadata switch on, its value is percent-escaped outside ASCII.
            var metadataKeys = uploadFileRequest.Metadata.Keys;
            foreach (string key in metadataKeys)
            {
                request.Headers[key] = AWSConfigsS3.EnableUnicodeEncodingForObjectMetadata ? EscapeNonAscii(uploadFileRequest.Metadata[key]) : uploadFileRequest.Metadata[key];
            }

            // Applied last, so a Content-Type already set through Headers is kept.
            if (!request.Headers.ContainsKey("Content-Type"))
                request.Headers.Add("Content-Type", "text/plain");
            
            return request;
        }
        
        /// <summary>
        /// Characters with codes 0–127 are copied unchanged; each other character is
        /// percent-encoded from its UTF-8 bytes. For example, "é" becomes "%C3%A9". Null input
        /// yields an empty string.
        /// </summary>
        private static string EscapeNonAscii(string text)
        {
            StringBuilder sb = new StringBuilder("");

            if (text != null)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];

                    if (ch <= 127)
                    {
                        sb.Append(ch);
                    }
                    else
                    {
                        sb.Append(System.Uri.EscapeDataString(ch.ToString()));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tags are written in list order, each separated from the next by "&amp;". An empty list
        /// yields an empty string.
        /// </summary>
        private static string TagSetToQueryString(List<Tag> tags)
        {
            StringBuilder parametersBuilder = new StringBuilder();
            foreach (Tag tag in tags)
            {
                AddQueryStringParameter(parametersBuilder, tag.Key, tag.Value, null);
            }
            return parametersBuilder.ToString();
        }

        /// <summary>
        /// Adds "&amp;" only once the builder already holds text, so the first pair has no leading
        /// separator. Names and values are URL-encoded. When parameterMap is null, as in every call
        /// here, nothing is recorded beyond the builder.
        /// </summary>
        private static void AddQueryStringParameter(StringBuilder queryString, string parameterName, string parameterValue, IDictionary<string, string> parameterMap)
        {
            if (queryString.Length > 0)
                queryString.Append("&");

            queryString.AppendFormat("{0}={1}", AWSSDKUtils.UrlEncode(parameterName, false), AWSSDKUtils.UrlEncode(parameterValue, false));

            if (parameterMap == null)
                return;

            parameterMap.Add(parameterName, parameterValue);
        }

        /// <summary>
        /// Converts to UTC before formatting with the invariant culture. A value of Unspecified
        /// kind is treated as local time during that conversion. The default pattern produces an
        /// RFC 1123 style GMT date.
        /// </summary>
        private static string ToStringValue(DateTime value, string dateFormat = "ddd, dd MMM yyyy HH:mm:ss \\G\\M\\T")
        {
            return value.ToUniversalTime()
             .ToString(dateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decodes the base64 key to bytes, hashes those bytes with MD5 and re-encodes the 16-byte
        /// hash as base64. Input that is not valid base64 throws FormatException.
        /// </summary>
        private static string ComputeEncodedMD5FromEncodedString(string base64EncodedString)
        {
            byte[] keyBytes = System.Convert.FromBase64String(base64EncodedString);
            return System.Convert.ToBase64String(CryptoUtilFactory.CryptoInstance.ComputeMD5Hash(keyBytes));
        }
    }
}
