using EliteG19s.Utilities;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// The two short forms of ShipSpeak the handlers use; both speak under the manager-wide token.
    /// </summary>
    internal static class JournalHandlerContextExtensions
    {
        public static Task ShipSpeak(this IJournalHandlerContext ctx, SpeechMessage message) => ctx.ShipSpeak(message, ctx.CancellationToken);

        public static Task ShipSpeak(this IJournalHandlerContext ctx, string messageKey, params object[] args) => ctx.ShipSpeak(new SpeechMessage(messageKey, args), ctx.CancellationToken);
    }
}
