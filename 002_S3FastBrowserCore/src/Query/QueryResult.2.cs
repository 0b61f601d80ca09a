namespace S3FastBrowser.Core.Query;
