/*
 * Nested MarchGame helpers that hold state for drawing and for predicates used to filter game
 * collections. EnemyDrawArgs draws one enemy's body and overlay through its owner's canvas and
 * camera. The other classes hold a company, gear, project, facility or evacuation data and offer
 * match or describe methods over it. GearSlotContext reads its troop from a shared
 * GearDrawContext, so that troop must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TowerDefense.Content;
using TowerDefense.Domain;

internal sealed partial class MarchGame : Game
{
    private sealed partial class EnemyDrawArgs
    {
        internal void DrawBody()
        {
            // If UnitSprite returns false for "troops/<TemplateId>.png", a fallback is drawn
            // instead: a 16x17 body with a 10x8 head 4 pixels above it.
            if (!Context.Owner.UnitSprite("troops/" + enemy.TemplateId + ".png", foot, height))
            {
                // Any role whose Behavior is not "melee" gets purple. A null role falls through to
                // the template check: "husk" templates are grey and all others are red.
                Context.Owner.canvas.Fill(BodyX, BodyY, 16, 17, role != null && role.Behavior != "melee" ? new Color(118, 96, 150) : enemy.TemplateId.Contains("husk") ? new Color(129, 113, 126) : new Color(152, 86, 83));
                Context.Owner.canvas.Fill(BodyX + 3, BodyY - 4, 10, 8, new Color(165, 136, 110));
            }
        }
        internal void DrawOverlay()
        {
            // Sprite top in screen space is the foot minus height scaled by zoom. For example,
            // foot.Y 200, height 40 and zoom 1.5 give 140.
            int spriteTop = (int)((double)foot.Y - (double)height * Context.Owner.camera.Zoom);
            if (enemy.Elite)
                Context.Owner.Brackets((int)foot.X - 14, spriteTop - 4, 28, (int)foot.Y - spriteTop + 8, MarchGame.Gold);
            Context.Owner.HealthPip(foot, enemy.Health / enemy.MaxHealth, 22);
            // The "!" appears only when the attack is still ahead, fewer than 8 ticks away, and
            // Position is at most 31. With ticks at 100, a ready tick of 105 shows it and 108 does
            // not.
            if (enemy.AttackReadyTick <= Context.Owner.ticks || enemy.AttackReadyTick - Context.Owner.ticks >= 8L || enemy.Position > 31.0)
                return;
            Context.Owner.MapText("!", BodyX + 5, spriteTop - 14, MarchGame.Red, 2);
        }
    }

    private sealed class WithdrawalView
    {
        public TowerDefense.Domain.CompanyState Company;
        public TowerDefense.Domain.WithdrawalState state;
        internal bool IsBeforeZone(int z) => z < this.Company.Zone;
        internal string ZoneLabel(int z)
        {
            string label = $", Z{z}";
            // Counts stationed entries equal to z and appends the count only when it is positive,
            // for example ", Z3(2)".
            int stationed = Enumerable.Count<int>(this.state.Stationed.Values, s => s == z);
            string suffix = stationed <= 0 ? "" : $"({stationed})";
            return label + suffix;
        }
        internal int CountTroopsAtStage(string stage)
        {
            // Troops without a withdrawal give a null Stage, so they never match a non-null stage.
            return Enumerable.Count<TowerDefense.Domain.TroopState>(this.Company.Troops, u => u.Alive && u.Withdrawal?.Stage == stage);
        }
    }

    private sealed class FacilityFilter
    {
        public TowerDefense.Content.FacilityDefinition facility;

        internal bool MatchesFacility(ConstructionProject p) => p.FacilityId == this.facility.Id;
    }

    private sealed class ProjectBuilderFilter
    {
        public TowerDefense.Domain.ConstructionProject project;

        internal bool MatchesBuilder(TroopState t) => t.Id == this.project.BuilderId;
    }

    private sealed class EvacuationBoard
    {
        public List<(string Id, string Name, int Frontier, string Status, long DeadlineTick, string Stage, string[] Destinations)> nations;
        public (string Id, string Name, int Frontier, string Status, long DeadlineTick, string Stage, string[] Destinations) fallen;

        /// <summary>
        /// On a list of tuples, a miss returns a default tuple whose Name is null, so the id is
        /// upper-cased instead.
        /// </summary>
        internal string NationDisplayName(string id) => Enumerable.FirstOrDefault(this.nations, n => n.Id == id).Name?.ToUpperInvariant() ?? id.ToUpperInvariant();

        internal bool MatchesFallenStage(EvacuationStage s) => s.Id == this.fallen.Stage;

        internal bool MatchesFallenNation(
          (string Id, string Name, int Frontier, string Status, long DeadlineTick, string Stage, string[] Destinations) n)
        {
            // Only the first destination is compared. An empty array gives null.
            return n.Id == Enumerable.FirstOrDefault<string>(this.fallen.Destinations);
        }
    }

    private sealed class GearDrawContext
    {
        public MarchGame Game;
        public CompanyState Company;
        public EquipmentState gear;
        public TroopState troop;
        internal bool IsSelectedGear(EquipmentItem i) => i.Id == this.Game.selectedGear;
        internal bool IsSelectedGearItem(EquipmentItem i) => i.Id == this.Game.selectedGear;

        internal bool IsIdleSupplyRunner(TroopState t)
        {
            // A runner is idle only if every check passes: alive, unplaced (Cell below zero), with
            // no assignment, training, tour, course or cooldown, and not tied to any shipment,
            // equipment job or medical job.
            return t.Alive && t.JobId == "supply-runner" && t.Cell < 0 && t.Assignment == "idle" && t.TrainingJobId == null && t.TourUntilTick == 0L && t.Progression.Course == null && t.Abilities.ActionReadyTick <= this.Game.ticks && !Enumerable.Any<ShipmentState>(this.Company.Shipments, s => s.RunnerId == t.Id) && !EquipmentSystem.IsBusy(this.gear, t.Id) && !MedicalLogisticsSystem.IsBusy(Company, t.Id);
        }

        internal bool IsFunctionalSmithTool(EquipmentItem g)
        {
            return g.Location == "Troop" && g.TroopId == this.troop.Id && g.TemplateId == "smith-tools" && g.Functional;
        }

        internal string DescribeCraftOrder(CraftOrder o)
        {
            return $"CRAFT {MarchGame.GearName(o.TemplateId)} / COMPLETES {Game.Remaining(o.CompletesTick)}";
        }

        internal string DescribeRepairOrder(RepairOrder o)
        {
            return $"REPAIR {this.GearDisplayName(o.ItemId)} / COMPLETES {this.Game.Remaining(o.CompletesTick)}";
        }

        internal string DescribeGearDelivery(GearDelivery o)
        {
            string purpose = o.Purpose;
            string itemName = this.GearDisplayName(o.ItemId);
            string progress;
            // Stranded wins first. Delivered items report the runner's return, pending ones their
            // arrival, and overdue undelivered ones wait for a handoff.
            if (!o.StrandedAtExchange)
                progress = !o.Delivered ? (o.ArrivalTick > Game.ticks ? $"ARRIVES {Game.Remaining(o.ArrivalTick)}" : "WAITING FOR SAFE HANDOFF") : $"RUNNER RETURNS {Game.Remaining(o.ReturnTick)}";
            else
                progress = "WAITING AT EXCHANGE FOR RECOVERY";
            return $"{purpose} {itemName} / {progress}{this.Game.TransportNote(o.RunnerId)}";
        }

        internal string GearDisplayName(string id)
        {
            var equipmentItem = Enumerable.FirstOrDefault<EquipmentItem>(this.gear.Items, g => g.Id == id);
            // An unknown id falls back to the raw id.
            return equipmentItem != null ? MarchGame.GearName(equipmentItem.TemplateId) : id;
        }
    }

    private sealed class GearSlotContext
    {
        public string slot;

        public MarchGame.GearDrawContext Context;

        /// <summary>
        /// troop?.Id lets a null troop match only items with a null TroopId. MatchesDeliverySlot
        /// dereferences troop directly.
        /// </summary>
        internal bool MatchesTroopSlot(EquipmentItem g) => g.Location == "Troop" && g.TroopId == this.Context.troop?.Id && g.Slot == this.slot;

        internal bool MatchesDeliverySlot(GearDelivery d) => d.TroopId == this.Context.troop.Id && d.Slot == this.slot;
    }

    private struct SceneryBuffer
    {
        public int clear;
        public Random random;
        public int AshStart;
        public List<MarchGame.Scenery> list;
    }
}
