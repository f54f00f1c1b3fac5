using System;

namespace Welvavel;

/// <summary>Bir posta kutusundaki iletinin özeti: gönderen, konu, tarih, önizleme ve bayraklar.</summary>
internal sealed record MailItem(
    string Account, uint Uid, string FromName, string FromAddr,
    string Subject, DateTimeOffset Date, string Preview,
    bool Seen, bool Answered, bool Flagged = false);
