/*
 * Defines the six values a tunnel's status can take, from NotInstalled to Unknown.
 */
namespace PelteLix.Services;

public enum TunnelStatus { NotInstalled, Stopped, Starting, Running, Stopping, Unknown }
