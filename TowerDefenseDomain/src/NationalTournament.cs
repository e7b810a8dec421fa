/*
 * Holds mutable records for a national tournament: per-troop enrollments, resource donations and
 * per-event state. Most string and collection properties start non-null.
 */
using System.Collections.Generic;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public class TourEnrollment
{
	public string Id { get; set; } = ""; public string TroopId { get; set; } = "";
	public int Event { get; set; } public string Tier { get; set; } = "standard";
	public string Duty { get; set; } = "frontline"; public decimal PrepaidFood { get; set; }
	public decimal PrepaidGold { get; set; } public decimal ProtectedFood { get; set; }
	public decimal ProtectedGold { get; set; } public string Status { get; set; } = "enrolled";
	public long StartTick { get; set; } public long ReturnTick { get; set; }
	public bool Legacy { get; set; } public bool SectorWon { get; set; } public bool Fallen { get; set; }
	/// <summary>
	/// Reason is the only nullable string here, so readers must check it for null before use.
	/// </summary>
	public double Contribution { get; set; } public string? Reason { get; set; }
}
public class NationalDonation
{
	public string Id { get; set; } = ""; public string Purpose { get; set; } = "";
	public string Resource { get; set; } = ""; public long Sequence { get; set; }
	public int Event { get; set; } public decimal Amount { get; set; }
	public decimal Consumed { get; set; } public decimal Returned { get; set; }
	/// <summary>
	/// Amount, Consumed and Returned are independent decimal fields; nothing in this class ties
	/// them together.
	/// </summary>
	public bool Settled { get; set; }
}
public class NationalEventState
{
	public int Number { get; set; } public decimal ReserveStock { get; set; }
	public decimal HospitalStock { get; set; } public decimal Consumed { get; set; }
	public decimal Returned { get; set; }
	/// <summary>
	/// Status is a free-form string rather than an enum, so any text is accepted after the initial
	/// "open".
	/// </summary>
	public string Status { get; set; } = "open";
	public int AcceptedTroops { get; set; }
	public int RejectedTroops { get; set; }
	/// <summary>
	/// Funded is a two-level string-keyed map of decimal amounts. It is created empty, so inner
	/// entries can be added without a null check on the outer dictionary.
	/// </summary>
	public Dictionary<string, Dictionary<string, decimal>> Funded { get; set; } = new();
	public List<string> Completed { get; set; } = new();
}
