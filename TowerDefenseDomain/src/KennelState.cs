/*
 * Mutable kennel record holding the last restock tick, a purchase count and per-creature stock,
 * which starts at each creature's MaxStock.
 */
using System.Collections.Generic;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public class KennelState
{
    public long RestockedTick { get; set; }
    /// <summary>
    /// Built per instance and keyed by creature Id; duplicate Ids make ToDictionary throw.
    /// </summary>
    public Dictionary<string, int> Stock { get; set; } =
        CompanionContent.Creatures.Values.ToDictionary(c => c.Id, c => c.MaxStock);
    public int Purchased { get; set; }
}
