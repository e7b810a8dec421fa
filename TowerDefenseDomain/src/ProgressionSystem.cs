/*
 * Runs troop instruction: courses that teach one ability or prepare a promotion, their progress
 * each tick, and the confirmation that applies a finished promotion. Execute checks a command,
 * charges gold, picks a teaching method and duration, and stores an AbilityCourse on the troop.
 * Tick pauses or advances each course; once the completion tick is reached, it grants the ability
 * or records a pending promotion. The confirm-promotion command then applies that promotion.
 * Learner and teacher are linked through their Assignment strings, which both Execute and Tick set
 * and check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TowerDefense.Content;

namespace TowerDefense.Domain;

public static class ProgressionSystem
{
    /// <summary>
    /// Base course length. It is kept unchanged for rank-one abilities and for courses with a
    /// teacher; familiarization uses 12000 ticks and pioneering uses 18000 ticks.
    /// </summary>
    public const long AbilityCourseTicks = 9000;
    public const int RankThreeTechniques = 3;
    public const decimal AbilityCourseGold = 15M;

    public static bool Handles(string type) => type == "train-ability" || type is "promote" or "confirm-promotion" or "cancel-instruction"; 

    /// <summary>
    /// Adds the current job's basic active and passive abilities to the known set. Discipline is
    /// set only when it is still null, so the first trained job fixes the discipline that
    /// PromotionEligibility later requires. A job with no curriculum entry changes nothing.
    /// </summary>
    public static void OnJobTrained(TroopState troop)
    {
        if (!AbilityContent.Jobs.TryGetValue(troop.JobId, out var curriculum)) return;
        var p = troop.Progression;
        p.Discipline ??= curriculum.Discipline;
        troop.Progression.HeldJobs.Add(curriculum.JobId);
        foreach (var id in new[] { curriculum.BasicActiveId, curriculum.BasicPassiveId })
        {
            troop.Abilities.Known.Add(id);
            var ability = AbilityContent.Abilities[id];
            var list = ability.Kind == "Active" ? troop.Abilities.Active : troop.Abilities.Passive;
            // Only supported abilities are slotted, up to 3 actives and 2 passives. An ability is
            // still known when its slot list is full.
            if (ability.Supported && !list.Contains(id) && list.Count < (ability.Kind == "Active" ? 3 : 2)) list.Add(id);
        }
    }

    public static string? Execute(WorldState world, CompanyState company, GameCommand command)
    {
        var troop = company.Troops.FirstOrDefault(t => t.Id == command.TargetId && t.Alive);
        if (troop is null || company.Phase == "Defeated") return "Select a living company troop.";
        // A Cell of zero or more, an active tour, or busy equipment counts as away from home.
        if (troop.Cell >= 0 || troop.TourUntilTick > 0 || EquipmentSystem.IsBusy(company.Equipment, troop.Id)) return "Instruction requires an available troop safely at home.";
        var p = troop.Progression;
        // During Preparation only cancellation is accepted, and Tick also holds running courses
        // still.
        if (company.Phase == "Preparation" && command.Type != "cancel-instruction") return "Additional instruction begins after defense starts.";
        if (command.Type == "cancel-instruction")
        {
            if (p.Course is null) return "No active instruction to cancel.";
            // Saves the remaining time, floored at 1 tick. Example: CompletesTick 10000 at elapsed
            // 7000 stores 3000, and a later course for the same kind and target is capped at 3000
            // ticks.
            p.RetainedCourseTicks[p.Course.Kind + ":" + p.Course.TargetId] = Math.Max(1, p.Course.CompletesTick - world.ElapsedTicks);
            var teacher = company.Troops.FirstOrDefault(t => t.Id == p.Course.TeacherId);
            if (teacher is not null && teacher.Alive) { teacher.Assignment = "idle"; teacher.Abilities.LastActivityTick = world.ElapsedTicks; }
            p.Course = null; troop.Assignment = "idle"; troop.Abilities.LastActivityTick = world.ElapsedTicks;
            return null;
        }
        if (command.Type == "confirm-promotion")
        {
            if (p.PendingPromotionJobId is null) return "No completed promotion awaits confirmation.";
            var job = GameContent.Jobs[p.PendingPromotionJobId];
            var curriculum = AbilityContent.Jobs[job.Id];
            // All requirements are checked again because the troop's state may have changed while
            // the course ran.
            if (!Qualified(troop, curriculum)) return "Promotion qualifications are no longer met.";
            if (!company.Facilities.Contains("training-area") || curriculum.Discipline == "Smithing" && !company.Facilities.Contains("workshop")) return "Required instruction facilities are unavailable.";
            if (!EquipmentSystem.HasRequiredTool(company.Equipment, troop, job.Id)) return "Functional promotion equipment is required.";
            var companionBlock = CompanionBlock(company, troop, job.Id);
            if (companionBlock is not null) return companionBlock;
            // Health is clamped to the new maximum. Example: 80 health and a new job maximum of 60
            // gives 60; a new maximum of 120 leaves 80.
            troop.JobId = job.Id; troop.MaxHealth = job.Health; troop.Health = Math.Min(troop.Health, job.Health); p.PendingPromotionJobId = null; troop.Assignment = "idle"; OnJobTrained(troop);
            return null;
        }
        if (p.Course is not null || p.PendingPromotionJobId is not null || troop.TrainingJobId is not null || troop.Assignment != "idle") return "The troop must be idle with no course or pending promotion.";
        // A seat is taken by any living troop with a course, or in job training without
        // IntroEligible.
        if (company.Troops.Count(t => t.Alive && (t.Progression.Course is not null || t.TrainingJobId is not null && !t.IntroEligible)) >= ValorSystem.InstructionSeats(company)) return $"All {ValorSystem.InstructionSeats(company)} ordinary instruction seats are occupied.";
        if (!company.Facilities.Contains("training-area")) return "A training area is required.";
        string requiredKind, requiredTarget;
        long ticks = AbilityCourseTicks; var method = "national"; string? teacherId = null;
        if (command.Type == "train-ability")
        {
            if (!AbilityContent.Abilities.TryGetValue(command.Value ?? "", out var ability)) return "Unknown ability.";
            if (!ability.Supported) return ability.DeferredReason ?? "This technique is not executable yet.";
            if (!p.HeldJobs.Contains(ability.JobId)) return "Only the curricula of previously held jobs are retained.";
            if (troop.Abilities.Known.Contains(ability.Id)) return "This ability is already known.";
            if (!AbilitySystem.HasPrerequisite(company, troop, ability)) return "Functional prerequisite equipment is required.";
            if (AbilityContent.Jobs[ability.JobId].Discipline == "Smithing" && !company.Facilities.Contains("workshop")) return "A workshop is required for smithing instruction.";
            requiredKind = "ability"; requiredTarget = ability.Id;
            // Rank-one abilities keep the national method at the base duration and need no
            // teacher.
            if (AbilityContent.Jobs[ability.JobId].Rank > 1)
            {
                // The teacher is the first troop in company order that is another living troop at
                // home, idle, not training, has no course, and already knows the ability.
                var teacher = company.Troops.FirstOrDefault(t => t.Id != troop.Id && t.Alive && t.Cell < 0 && t.TourUntilTick == 0 && t.Assignment == "idle" && t.TrainingJobId is null && t.Progression.Course is null
                    && t.Abilities.Known.Contains(ability.Id));
                if (teacher is not null) { teacherId = teacher.Id; method = "teacher"; }
                else if (company.ProvenMethods.Contains("ability:" + ability.Id)) { method = "familiarization"; ticks = 12000; }
                else { method = "pioneering"; ticks = 60 * 300; }
            }
        }
        else
        {
            // Value names the target job. It must exist in both content tables and share the
            // troop's career.
            if (!AbilityContent.Jobs.TryGetValue(command.Value ?? "", out var next) || !GameContent.Jobs.TryGetValue(next.JobId, out var targetJob) || targetJob.Career != troop.Career) return "Unknown promotion in this career.";
            var eligibility = PromotionEligibility(troop, next.JobId);
            if (eligibility is not null) return "Promotion not qualified: " + eligibility;
            if (!EquipmentSystem.HasRequiredTool(company.Equipment, troop, next.JobId)) return "Equip the promotion's functional work or combat equipment first.";
            var companionBlock = CompanionBlock(company, troop, next.JobId);
            if (companionBlock is not null) return companionBlock;
            if (next.Discipline == "Smithing" && !company.Facilities.Contains("workshop")) return "A workshop is required for smithing instruction.";
            requiredKind = "promotion"; requiredTarget = next.JobId;
            // For a promotion, the teacher must hold a job in the same discipline at the target's
            // rank or higher.
            var teacher = company.Troops.FirstOrDefault(t => t.Id != troop.Id && t.Alive && t.Cell < 0 && t.TourUntilTick == 0 && t.Assignment == "idle" && t.TrainingJobId is null && t.Progression.Course is null
                && AbilityContent.Jobs.TryGetValue(t.JobId, out var tj) && tj.Discipline == next.Discipline && tj.Rank >= next.Rank);
            if (teacher is not null) { teacherId = teacher.Id; method = "teacher"; }
            else if (company.ProvenMethods.Contains(next.JobId)) { method = "familiarization"; ticks = 12000; }
            else { method = "pioneering"; ticks = 60 * 300; }
        }
        // Gold is checked only after every other check, so a rejected command costs nothing. A
        // restart after cancelling is charged again.
        if (company.Depot.GetValueOrDefault("gold") < AbilityCourseGold) return "Instruction costs 15 delivered gold.";
        // The recovery-protected gold shrinks by the same fee, floored at zero. Example: 10
        // protected minus 15 gives 0.
        company.Depot["gold"] -= AbilityCourseGold; company.RecoveryProtected["gold"] = Math.Max(0, company.RecoveryProtected.GetValueOrDefault("gold") - AbilityCourseGold); ticks = ValorSystem.TrainingTicks(company, world.ElapsedTicks, ticks);
        // The retained time is applied after the TrainingTicks adjustment and is removed when
        // used. Taking the minimum means retained time can only shorten a course.
        if (p.RetainedCourseTicks.Remove(requiredKind + ":" + requiredTarget, out var retained)) ticks = Math.Min(ticks, retained);
        p.Course = new AbilityCourse { Kind = requiredKind, TargetId = requiredTarget, CompletesTick = world.ElapsedTicks + ticks, TeacherId = teacherId, Method = method };
        // Tick pauses the course if the teacher stops being in the "teaching" assignment.
        troop.Assignment = "training"; if (teacherId is not null) company.Troops.First(t => t.Id == teacherId).Assignment = "teaching"; return null;
    }

    public static string? PromotionEligibility(TroopState troop, string jobId)
    {
        // The troop must keep its fixed discipline and move to a strictly higher rank. A current
        // job with no curriculum fails here.
        if (!AbilityContent.Jobs.TryGetValue(jobId, out var next) || !AbilityContent.Jobs.TryGetValue(troop.JobId, out var current)
            || troop.Progression.Discipline != next.Discipline || next.Rank <= current.Rank) return "Requires a higher rank in the same permanent discipline.";
        // Military troops use combat experience and other careers use work experience; the message
        // prints the requirement with no decimals.
        if (Experience(troop) < next.RequiredExperience) return $"Requires {next.RequiredExperience:0} {(troop.Career == "Military" ? "combat" : "work")} experience.";
        // Rank three or higher needs at least three known supported techniques whose job belongs
        // to the discipline.
        if (next.Rank >= 3 && DisciplineTechniques(troop, next.Discipline) < RankThreeTechniques) return $"Rank three requires {RankThreeTechniques} learned supported {next.Discipline} techniques.";
        return null;
    }

    private static bool Qualified(TroopState troop, JobCurriculum next) => PromotionEligibility(troop, next.JobId) is null;
    private static double Experience(TroopState troop) => troop.Career == "Military" ? troop.Experience : troop.Progression.WorkExperience;
    /// <summary>
    /// Known ids that are missing from content are skipped rather than counted.
    /// </summary>
    public static int DisciplineTechniques(TroopState troop, string discipline) => troop.Abilities.Known.Count(id => AbilityContent.Abilities.TryGetValue(id, out var a) && a.Supported && AbilityContent.InDiscipline(a.JobId, discipline));
    private static string? CompanionBlock(CompanyState company, TroopState troop, string jobId)
    {
        // Only the bondwarden job has a companion requirement; every other job passes.
        if (jobId != "bondwarden") return null;
        var companion = CompanionSystem.CompanionOf(company, troop);
        return companion is null || !companion.Bonded || !CompanionSystem.IsHoldingCompanion(companion) ? "A Bondwarden needs their own living bonded companion with holding training." : null;
    }

    public static void Tick(WorldState world, CompanyState company)
    {
        foreach (var troop in company.Troops)
        {
            var course = troop.Progression.Course;
            if (course is null) continue;
            // Adding one tick to the completion for each Preparation tick freezes the remaining
            // time.
            if (company.Phase == "Preparation") { course.CompletesTick++; continue; }
            var teacher = SimulationIndexes.FindTroop(company, course.TeacherId);
            // A dead learner or a defeated company drops the course with no retained time and
            // frees a living teacher.
            if (!troop.Alive || company.Phase == "Defeated") { troop.Progression.Course = null; if (teacher is not null && teacher.Alive) { teacher.Assignment = "idle"; teacher.Abilities.LastActivityTick = world.ElapsedTicks; } continue; }
            var jobId = course.Kind == "promotion" ? course.TargetId : AbilityContent.Abilities[course.TargetId].JobId;
            var forge = AbilityContent.Jobs[jobId].Discipline == "Smithing";
            // Any missing facility or prerequisite, or an absent, dead or reassigned teacher,
            // pushes completion back one tick. The course is paused, not cancelled.
            if (!company.Facilities.Contains("training-area") || forge && !company.Facilities.Contains("workshop")
                || course.Kind == "ability" && !AbilitySystem.HasPrerequisite(company, troop, AbilityContent.Abilities[course.TargetId])
                || course.TeacherId is not null && (teacher is null || !teacher.Alive || teacher.Assignment != "teaching")) { course.CompletesTick++; continue; }
            if (world.ElapsedTicks < course.CompletesTick) continue;
            if (course.Kind == "ability")
            {
                troop.Abilities.Known.Add(course.TargetId); troop.Assignment = "idle";
                if (course.Method == "pioneering") company.ProvenMethods.Add("ability:" + course.TargetId);
            }
            else
            {
                // The promotion is only recorded here; the job changes later, when
                // confirm-promotion passes its checks again.
                troop.Progression.PendingPromotionJobId = course.TargetId; troop.Assignment = "awaiting-promotion";
                if (course.Method == "pioneering") company.ProvenMethods.Add(course.TargetId);
            }
            EventLog.Log(world, company, course.Kind == "ability" ? $"{troop.Name} completed {AbilityContent.Abilities[course.TargetId].Name} instruction." : $"{troop.Name} completed the {GameContent.Jobs[course.TargetId].Name} promotion course; confirm the promotion.", "Completion", EventSubject.Troop(troop.Id));
            // Revision is raised once for each completed course.
            troop.Progression.Course = null; troop.Abilities.LastActivityTick = world.ElapsedTicks; if (teacher is not null && teacher.Alive) { teacher.Assignment = "idle"; teacher.Abilities.LastActivityTick = world.ElapsedTicks; } company.Revision++;
        }
    }
}
