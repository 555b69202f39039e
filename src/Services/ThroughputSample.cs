namespace PelteLix.Services;

/// <summary>
/// One sample of live throughput derived from the tunnel adapter's
/// cumulative byte counters.
/// </summary>
public sealed record ThroughputSample(double DownBps, double UpBps, long TotalRx, long TotalTx, bool AdapterPresent);

/// <summary>
/// Detailed peer stats: latest handshake time plus cumulative transfer.
/// </summary>
public sealed record DetailedStats(DateTimeOffset? LastHandshake, long Rx, long Tx);
