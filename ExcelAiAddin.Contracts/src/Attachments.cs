namespace ExcelAiAddin.Contracts
{
    /// <summary>
    /// An image sent with a request; Base64Data holds the image bytes without a data-URL prefix.
    /// </summary>
    public sealed class ChatImageAttachment
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string Base64Data { get; set; }
        public long SizeBytes { get; set; }
        public string Source { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// What the audit log keeps of an image attachment: its identity, never its data.
    /// </summary>
    public sealed class ChatImageAttachmentSummary
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long SizeBytes { get; set; }
        public string Source { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// What the audit log keeps of a file attachment: its identity, never its data.
    /// </summary>
    public sealed class ChatFileAttachmentSummary
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string Kind { get; set; }
        public long SizeBytes { get; set; }
        public string Source { get; set; }
        public string Sha256 { get; set; }
    }
}
