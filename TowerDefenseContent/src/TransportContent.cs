/*
 * Holds constant transport values: route and response names gathered into read-only lists, travel
 * and escape factors, positions and limits, plus LegTicks, the one computed value, which stretches
 * a leg's tick count for off-road travel.
 */
namespace TowerDefense.Content;

using System;
using System.Collections.Generic;

public static class TransportContent
{
    public const string Road = "road";
    public const string OffRoad = "off-road";
    public const string Continue = "continue";
    public const string Return = "return";
    public const string Reroute = "reroute";
    public const double OffRoadTravelFactor = 1.5;
    /// <summary>
    /// Off-road legs take 1.5 times the road ticks, rounded up: 7 road ticks give 10.5, so 11; any
    /// other route string, known or not, keeps roadTicks unchanged.
    /// </summary>
    public static long LegTicks(long roadTicks, string route) =>
        route == TransportContent.OffRoad
            ? (long)Math.Ceiling(roadTicks * TransportContent.OffRoadTravelFactor)
            : roadTicks;
    public const float RoadSegmentEnd = 32f;
    public const float RouteAccessPosition = 16f;
    public const float InterceptReach = 4f;
    public const int MaxDivertedEnemies = 3;
    public const int EscapeTicks = 80;
    public const double LoadedEscapePenalty = 0.5;
    public const double OffRoadEscapeFactor = 0.75;
    public const int MaxEscortsPerRunner = 4;
    public const double UnarmedDamage = 2;
    public static readonly IReadOnlyList<string> Routes = [Road, OffRoad];
    public static readonly IReadOnlyList<string> Responses = [Continue, Return, Reroute];

    public static IReadOnlyList<string> Validate() => Array.Empty<string>();
}
