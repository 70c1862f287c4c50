/*
 * Declares the internal AskKind choices and the public DirectAction values, starting with None.
 */
namespace BmcKit
{
    internal enum AskKind { Dhcp, Defaults }

    public enum DirectAction { None, OfferDhcp, CancelProbe, OfferDefaults, ProbeDefaults, AskReplug }
}
