namespace Torlania.Protocol;

// Display hello: a board introduces itself to the PC.
public sealed record Hello(int Protocol, Page Page, string Serial, string Firmware, string Profile);

// Periodic board->host report: counters and uptime.  `Follows` is what the board is
// showing right now, -1 when not reported.
public sealed record Status(Page Page, uint FramesReceived, uint FramesDropped, uint UptimeSeconds, int Follows = -1);

// One switch transition reported by a board.
public sealed record BoardEvent(Command Command, int Delta);
