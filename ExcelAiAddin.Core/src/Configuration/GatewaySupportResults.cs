/*
 * Data shapes for support tickets: a ticket list with the total unread count, a bare unread count,
 * one ticket with its message thread, each message's attachment metadata, and the input form of an
 * image sent with a new message. Only the input class fixes its JSON names; the others follow the
 * serializer's settings. No class holds logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ExcelAiAddin.Core.Configuration
{
    public sealed class GatewaySupportTicketListResult
    {
        public int UnreadCount { get; set; }
        /// <summary>
        /// The list starts empty rather than null, though a setter can still replace it with null.
        /// </summary>
        public List<GatewaySupportTicketSummary> Tickets { get; set; } = new List<GatewaySupportTicketSummary>();
    }

    public sealed class GatewaySupportUnreadResult
    {
        public int UnreadCount { get; set; }
    }

    public sealed class GatewaySupportTicketDetail
    {
        public GatewaySupportTicketSummary Ticket { get; set; }
        public List<GatewaySupportTicketMessage> Messages { get; set; } = new List<GatewaySupportTicketMessage>();
    }

    public sealed class GatewaySupportTicketSummary
    {
        /// <summary>
        /// Id is a numeric key and TicketNo is a separate string; neither is derived from the other
        /// here.
        /// </summary>
        public long Id { get; set; }
        public string TicketNo { get; set; }
        public string Category { get; set; }
        public string Status { get; set; }
        public string Subject { get; set; }
        public int UserUnreadCount { get; set; }
        public int AdminUnreadCount { get; set; }
        public string LastMessage { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset LastMessageAt { get; set; }
    }

    public sealed class GatewaySupportTicketMessage
    {
        public long Id { get; set; }
        public string SenderRole { get; set; }
        public string SenderName { get; set; }
        public string Body { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        /// <summary>
        /// Each message keeps its own attachment list, which also starts empty.
        /// </summary>
        public List<GatewaySupportTicketAttachment> Attachments { get; set; } = new List<GatewaySupportTicketAttachment>();
    }

    public sealed class GatewaySupportTicketAttachment
    {
        public long Id { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// An image sent with a ticket message, named in the JSON as the page names it.
    /// </summary>
    public sealed class GatewaySupportTicketAttachmentInput
    {
        /// <summary>
        /// Fixed camelCase names keep the wire format stable whatever naming settings the
        /// serializer uses.
        /// </summary>
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("mimeType")]
        public string MimeType { get; set; }

        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }

        /// <summary>
        /// The image travels inline as base64 in the JSON body; SizeBytes is sent as set, not
        /// computed from this data.
        /// </summary>
        [JsonProperty("base64Data")]
        public string Base64Data { get; set; }
    }
}
