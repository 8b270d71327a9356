/*
 * Talks to a card payment terminal over TCP. Each public operation builds an XML request, and
 * SendAsync frames it between STX and ETX bytes, connects, writes it and reads one framed reply.
 * ParseResponse then maps the reply's Header children onto an SbgPosResult. Requests to the same
 * address and port wait on a shared single-slot semaphore from _terminalLocks, but CancelAsync
 * skips it, so it does not queue behind a request that already holds the lock. Approval is judged
 * one way for purchase, refund and status queries and another way for settlement, batch reports
 * and cancel.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Concurrent;
using System.Security;
using Microsoft.Extensions.Logging;

namespace QuameVia.Services;

public sealed class SbgPosTerminalClient
{
    readonly ILogger<SbgPosTerminalClient> _logger;
    /// <summary>
    /// Keys are the trimmed address plus port, compared case-insensitively, so "Till1:5000" and
    /// "till1:5000" share one semaphore; entries are added on first use and not removed by this
    /// class.
    /// </summary>
    readonly ConcurrentDictionary<string, SemaphoreSlim> _terminalLocks = new(StringComparer.OrdinalIgnoreCase);

    public SbgPosTerminalClient(ILogger<SbgPosTerminalClient> logger) => _logger = logger;

    public Task<SbgPosResult> PurchaseAsync(string posAddress, int posPort, decimal amount, string transactionId, CancellationToken ct)
        => SendFinancialTransactionAsync(posAddress, posPort, "PURCHASE", amount, transactionId, ct);

    public Task<SbgPosResult> RefundAsync(string posAddress, int posPort, decimal amount, string transactionId, CancellationToken ct)
        => SendFinancialTransactionAsync(posAddress, posPort, "REFUND", amount, transactionId, ct);

    public Task<SbgPosResult> SettlementAsync(string posAddress, int posPort, CancellationToken ct)
    {
        const string xml = """
<?xml version="1.0" encoding="UTF-8" standalone="no"?>
<Message>
  <Header><MessageType>TRANSACTION</MessageType></Header>
  <Body><TransactionType>SETTLEMENT</TransactionType></Body>
</Message>
""";
        return SendAsync(posAddress, posPort, "SETTLEMENT", xml, ct);
    }

    public Task<SbgPosResult> PrintBatchReportByNumberAsync(string posAddress, int posPort, string batchNumber, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(batchNumber))
            throw new ArgumentException("Batch number is required.", nameof(batchNumber));

        // SecurityElement.Escape turns characters such as < and & into entities, so the trimmed
        // batch number stays inside its element.
        var xml = $"""
<?xml version="1.0" encoding="UTF-8" standalone="no"?>
<Message>
  <Header><MessageType>TRANSACTION</MessageType></Header>
  <Body>
    <TransactionType>PRINT_BATCH_REPORT</TransactionType>
    <ReportType>NUMBER</ReportType>
    <BatchNumber>{SecurityElement.Escape(batchNumber.Trim())}</BatchNumber>
  </Body>
</Message>
""";
        return SendAsync(posAddress, posPort, "PRINT_BATCH_REPORT", xml, ct);
    }

    public Task<SbgPosResult> QueryStatusAsync(string posAddress, int posPort, string transactionId, CancellationToken ct)
    {
        ValidateTransactionId(transactionId);
        var xml = $"""
<?xml version="1.0" encoding="UTF-8" standalone="no"?>
<Message>
  <Header><MessageType>TRANSACTION</MessageType></Header>
  <Body>
    <TransactionType>QUERY_STATUS</TransactionType>
    <TransactionID>{SecurityElement.Escape(transactionId.Trim())}</TransactionID>
  </Body>
</Message>
""";
        return SendAsync(posAddress, posPort, "QUERY_STATUS", xml, ct);
    }

    public async Task CancelAsync(string posAddress, int posPort, CancellationToken ct)
    {
        const string xml = """
<?xml version="1.0" encoding="UTF-8" standalone="no"?>
<Message>
  <Header><MessageType>INSTRUCTION</MessageType></Header>
  <Body><Cancel>YES</Cancel></Body>
</Message>
""";
        // Sent without the terminal lock and with a missing reply allowed. A timeout or unusable
        // acknowledgement within the 5-second instruction window is still reported as sent, and
        // the result is discarded here.
        await SendAsync(posAddress, posPort, "CANCEL", xml, ct, bypassTerminalLock: true, responseOptional: true);
    }

    Task<SbgPosResult> SendFinancialTransactionAsync(
        string posAddress,
        int posPort,
        string transactionType,
        decimal amount,
        string transactionId,
        CancellationToken ct)
    {
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Amount must be greater than zero.");
        ValidateTransactionId(transactionId);
        // Rounds to two places with midpoints away from zero, in invariant culture so the
        // separator is a dot: 12.345 becomes "12.35" and 7 becomes "7.00". The check above runs on
        // the unrounded value, so 0.004 passes it and is sent as "0.00".
        var amountText = Decimal.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

        var xml = $"""
<?xml version="1.0" encoding="UTF-8" standalone="no"?>
<Message>
  <Header><MessageType>TRANSACTION</MessageType></Header>
  <Body>
    <TransactionType>{SecurityElement.Escape(transactionType)}</TransactionType>
    <TransactionAmount>{amountText}</TransactionAmount>
    <TransactionID>{SecurityElement.Escape(transactionId.Trim())}</TransactionID>
  </Body>
</Message>
""";
        return SendAsync(posAddress, posPort, transactionType, xml, ct);
    }

    async Task<SbgPosResult> SendAsync(
        string posAddress,
        int posPort,
        string operation,
        string xml,
        CancellationToken ct,
        bool bypassTerminalLock = false,
        bool responseOptional = false)
    {
        ValidateEndpoint(posAddress, posPort);
        var terminalKey = $"{posAddress.Trim()}:{posPort}";
        SemaphoreSlim? terminalLock = null;
        if (!bypassTerminalLock)
        {
            // The semaphore allows one holder, so a second request to the same endpoint waits here
            // until the first releases it in the finally below.
            terminalLock = _terminalLocks.GetOrAdd(terminalKey, static _ => new SemaphoreSlim(1, 1));
            await terminalLock.WaitAsync(ct);
        }
        // The try opens only after the lock is held. If WaitAsync is cancelled, control never
        // reaches the finally, which would release a semaphore this call never acquired.
        try
        {
        var request = Stx + xml + Etx;
        var requestBytes = Encoding.UTF8.GetBytes(request);

        using TcpClient client = new() { NoDelay = true };
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect attempt ends after 5 seconds or when the caller cancels, whichever comes
        // first; the write below is limited only by the caller's token.
        connectCts.CancelAfter(ConnectTimeout);
        _logger.LogInformation("Connecting to payment terminal {Address}:{Port} for {Operation}.", posAddress, posPort, operation);
        await client.ConnectAsync(posAddress.Trim(), posPort, connectCts.Token);

        await using NetworkStream stream = client.GetStream();
        await stream.WriteAsync(requestBytes, ct);
        await stream.FlushAsync(ct);

        using var responseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // For the cancel instruction, the catch filter below turns a reply timeout, an IO error or
        // an XML error into a synthetic success. Only cancellation of the caller's own token still
        // propagates, and connect or write failures above are not caught.
        try
        {
            // Cancel waits 5 seconds for a reply, every other operation 30 seconds.
            responseCts.CancelAfter(responseOptional ? InstructionTimeout : TransactionTimeout);
            var response = await ReadUntilEtxAsync(stream, responseCts.Token);
            var result = ParseResponse(operation, response);
            _logger.LogInformation("Payment terminal {Operation} completed. Approved={Approved}, Result={Result}, ISO={IsoCode}, Response={ResponseCode}.",
                operation, result.Approved, result.Result, result.IsoResponseCode, result.ResponseCode);
            return result;
        }
            catch (Exception ex) when (responseOptional && (ex is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            _logger.LogInformation(ex, "Payment terminal {Operation} was sent; the device returned no usable framed acknowledgement.", operation);
                return new SbgPosResult
                {
                    Approved = true,
                    Result = "SUCCESS",
                    DisplayText = "Instruction sent."
                };
        }
        }
        finally
        {
            // The lock is null when it was bypassed, so only a semaphore actually acquired is
            // released.
            terminalLock?.Release();
        }
    }

    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    static readonly TimeSpan TransactionTimeout = TimeSpan.FromSeconds(30);
    static readonly TimeSpan InstructionTimeout = TimeSpan.FromSeconds(5);
    const char Stx = (char)0x02;
    const char Etx = (char)0x03;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576. It caps the framed bytes collected and is also reused as the XML
    /// reader's character limit.
    /// </summary>
    const int MaxResponseBytes = 1 << 20;

    /// <summary>
    /// Reads exactly one STX-framed message. Chunk/packet boundaries are never treated as message boundaries.
    /// </summary>
    static async Task<string> ReadUntilEtxAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        using var collected = new MemoryStream();
        var started = false;

        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
            // A stream that closes before ETX, even after STX, is an error rather than a partial
            // reply.
            if (read <= 0) throw new IOException("Terminal response ended before ETX was received.");

            for (var i = 0; i < read; i++)
            {
                var value = buffer[i];
                if (!started)
                {
                    // Tolerate terminal keepalives / stray bytes until the transaction frame begins.
                    if (value == (byte)Stx)
                    {
                        started = true;
                    }
                    continue;
                }

                // After STX, a second STX is kept as data. Any bytes after ETX in the same read
                // are dropped.
                if (value == (byte)Etx)
                {
                    // Decoding waits for the whole frame, so a multi-byte UTF-8 character split
                    // across two reads is still decoded correctly.
                    var text = Encoding.UTF8.GetString(collected.ToArray()).Trim();
                    if (string.IsNullOrWhiteSpace(text)) throw new IOException("Terminal returned an empty response.");
                    return text;
                }

                // Checked before each write, so at most MaxResponseBytes bytes are kept and the
                // next byte throws.
                if (collected.Length >= MaxResponseBytes) throw new IOException("Terminal response exceeded the permitted size.");
                collected.WriteByte(value);
            }
        }
    }

    static SbgPosResult ParseResponse(string operation, string xml)
    {
        // Prohibit makes any DOCTYPE throw an XmlException, and the null resolver stops external
        // resources from being loaded.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxResponseBytes
        };

        using var stringReader = new StringReader(xml);
        using var reader = XmlReader.Create(stringReader, settings);
        var document = XDocument.Load(reader, LoadOptions.None);
        // Every field is read from Header children directly under the root element; a reply
        // without Header throws XmlException.
        var header = document.Root?.Element("Header") ?? throw new XmlException("Terminal response did not contain a Header element.");
        // A missing element yields "", never null, so the result's string properties stay
        // non-null.
        string Get(string name) => header.Element(name)?.Value?.Trim() ?? "";

        var batchReport = header.Element("BATCH_REPORT");
        // Each child of BATCH_REPORT is trimmed, blank ones are dropped, and the rest are joined
        // one per line.
        var batchReportText = batchReport is null
            ? ""
            : string.Join(Environment.NewLine, batchReport.Elements()
                .Select(element => element.Value?.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        var result = new SbgPosResult
        {
            Result = Get("RESULT"),
            TransactionId = Get("TRANSACTION_ID"),
            IsoResponseCode = Get("ISO_RESPONSE_CODE"),
            ResponseCode = Get("RESPONSE_CODE"),
            DisplayText = Get("DISPLAY_TEXT"),
            CardDescription = Get("CARD_DESCRIPTION"),
            Rrn = Get("RRN"),
            AuthCode = Get("AUTH_CODE"),
            AuthMode = Get("AUTH_MODE"),
            Uti = Get("UTI"),
            Pan = MaskPan(Get("PAN")),
            EntryMode = Get("ENTRY_MODE"),
            TerminalNo = Get("TERMINAL_NO"),
            TerminalId = Get("TERMINAL_ID"),
            MerchantNo = Get("MERCHANT_NO"),
            ReceiptNo = Get("RECEIPT_NO"),
            Amount = Get("AMOUNT"),
            OtherAmount = Get("OTHER_AMOUNT"),
            Date = Get("DATE"),
            Time = Get("TIME"),
            SignatureRequired = bool.TryParse(Get("SIGNATURE"), out var signature) && signature,
            Aid = Get("AID"),
            Tvr = Get("TVR"),
            Tsi = Get("TSI"),
            Ac = Get("AC"),
            BatchNo = Get("BATCH_NO"),
            BatchReport = batchReportText
        };

        // Exactly one of Approved, IsDeclined and IsErrorResponse ends up true. RESULT "APPROVED"
        // with ISO "00" is approved, and so is APPROVED with ISO empty and RESPONSE_CODE "000".
        // APPROVED with ISO "05" is declined, and RESULT "ERROR" with no ISO code is an error
        // response.
        if (operation is "PURCHASE" or "REFUND" or "QUERY_STATUS")
        {
            var resultApproved = string.Equals(result.Result, "APPROVED", StringComparison.OrdinalIgnoreCase);
            var isoApproved = result.IsoResponseCode == "00" ||
                              (string.IsNullOrEmpty(result.IsoResponseCode) && result.ResponseCode == "000");
            result.Approved = resultApproved && isoApproved;
            result.IsDeclined = string.Equals(result.Result, "DECLINED", StringComparison.OrdinalIgnoreCase) ||
                                (!string.IsNullOrEmpty(result.IsoResponseCode) && result.IsoResponseCode != "00");
            result.IsErrorResponse = !result.Approved && !result.IsDeclined;
        }
        else
        {
            // Success comes from RESULT "SUCCESS" or from a batch report whose text contains both
            // "BATCH CLOSED" and "SUCCESSFULLY". IsDeclined is left false on this path.
            var resultSuccess = string.Equals(result.Result, "SUCCESS", StringComparison.OrdinalIgnoreCase);
            var batchCloseMessage = batchReportText.Contains("BATCH CLOSED", StringComparison.OrdinalIgnoreCase)
                && batchReportText.Contains("SUCCESSFULLY", StringComparison.OrdinalIgnoreCase);
            result.Approved = resultSuccess || batchCloseMessage;
            result.IsErrorResponse = !result.Approved;
        }

        return result;
    }

    static void ValidateEndpoint(string posAddress, int posPort)
    {
        if (string.IsNullOrWhiteSpace(posAddress)) throw new ArgumentException("Terminal address is required.", nameof(posAddress));
        if (posPort is <= 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(posPort), "Terminal port is invalid.");
    }

    /// <summary>
    /// Only ASCII letters and digits, 1 to 30 of them, with no separators.
    /// </summary>
    static readonly Regex TransactionIdPattern = new("^[A-Za-z0-9]{1,30}$", RegexOptions.Compiled);

    static void ValidateTransactionId(string transactionId)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
            throw new ArgumentException("Transaction ID is required.", nameof(transactionId));

        // The match runs on the trimmed value, so surrounding whitespace is accepted, and the
        // trimmed form is what goes into the XML.
        if (!TransactionIdPattern.IsMatch(transactionId.Trim()))
            throw new ArgumentException("Transaction ID must contain 1 to 30 alphanumeric characters.", nameof(transactionId));
    }

    static string MaskPan(string pan)
    {
        if (string.IsNullOrWhiteSpace(pan)) return "";
        // Non-digits are removed first. "4111-1111-1111-1234" becomes "4111111111111234" and then
        // "**** **** **** 1234", while a short value such as "12" is returned as is.
        var digits = new string(pan.Where(char.IsDigit).ToArray());
        return digits.Length <= 4 ? digits : "**** **** **** " + digits[^4..];
    }

    /// <summary>
    /// String properties default to "", and ParseResponse fills them from Header elements it may
    /// not find. A result built by the cancel path sets only Approved, Result and DisplayText.
    /// </summary>
    public sealed class SbgPosResult
    {
        public bool Approved { get; set; }
        public bool IsDeclined { get; set; }
        public bool IsErrorResponse { get; set; }
        public string Result { get; set; } = "";
        public string TransactionId { get; set; } = "";
        public string IsoResponseCode { get; set; } = "";
        public string ResponseCode { get; set; } = "";
        public string DisplayText { get; set; } = "";
        public string CardDescription { get; set; } = "";
        public string Rrn { get; set; } = "";
        public string AuthCode { get; set; } = "";
        public string AuthMode { get; set; } = "";
        public string Uti { get; set; } = "";
        public string Pan { get; set; } = "";
        public string EntryMode { get; set; } = "";
        public string TerminalNo { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string MerchantNo { get; set; } = "";
        public string ReceiptNo { get; set; } = "";
        public string Amount { get; set; } = "";
        public string OtherAmount { get; set; } = "";
        public string Date { get; set; } = "";
        public string Time { get; set; } = "";
        public bool SignatureRequired { get; set; }
        public string Aid { get; set; } = "";
        public string Tvr { get; set; } = "";
        public string Tsi { get; set; } = "";
        public string Ac { get; set; } = "";
        public string BatchNo { get; set; } = "";
        public string BatchReport { get; set; } = "";
    }
}
