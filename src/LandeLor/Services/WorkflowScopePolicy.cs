// summary: Polițe pure (fără EF) pentru workflow pe grupări — folosite de serviciu.
namespace LandeLor.Services
{
    /// <summary>
    /// Pure rules with no database access, so they depend only on their arguments.
    /// </summary>
    internal static class WorkflowScopePolicy
    {
        /// <summary>
        /// UC-06: în lista „Active în flux” rămân doar fluxurile FĂRĂ lucru activ de
        /// procesat de utilizator ȘI la care este inițiator/participant (sau o
        /// responsabilitate planificată), fie ea prin user sau prin grupare.
        /// </summary>
        public static bool IsVisibleActive(
            bool hasPendingWork,
            bool initiatedOrParticipated,
            bool plannedAssignment)
            => !hasPendingWork && (initiatedOrParticipated || plannedAssignment);

        /// <summary>
        /// Pas cu lucru activ pentru utilizator: pe o grupare — doar dacă e membru
        /// al grupării (un pas Pending cu grup e disponibil grupului; user-ul
        /// desemnat nu mai poate acționa dacă a fost scos din grup, chiar și după
        /// un Claim anterior). Un pas de signing pe grup cu participant-per-email
        /// nu se mai procesează; fără grup → user-ul asignat.
        /// </summary>
        public static bool HasPendingWork(
            int? stepGroupId,
            int? assignedUserId,
            int currentUserId,
            bool assignedByTemplate,
            bool pendingInGroup,
            bool isExternalSigning = false)
        {
            // External signing takes priority over every other input: it is never pending work.
            if (isExternalSigning) return false;
            // With a group, only group membership decides; the assigned user is ignored, even
            // after an earlier claim.
            if (stepGroupId != null) return pendingInGroup;
            if (assignedUserId != null) return assignedUserId == currentUserId;
            // No group and no assigned user: pending only if the template assigns the step.
            return assignedByTemplate;
        }

        /// <summary>
        /// „A participat" la flux: pe pas cu grupare — o decizie/acțiune efectuată
        /// de utilizator în numele grupării (decidedInGroup — poate exista ÎNAINTE
        /// de rezolvarea grupării, de ex. un CM Return înainte de primul semnatar);
        /// ÎN PLUS, la fiecare pas DMS_FilesFlowUser îl reține ca assignedUserId,
        /// așa că un pas individual al acestui user (ex. după un pas paralel de
        /// grup) tot îl include. Doar la pas fără grup/individual → assignedUserId.
        /// </summary>
        public static bool HasParticipated(
            int? stepGroupId,
            int? assignedUserId,
            string status,
            int currentUserId,
            bool decidedInGroup)
        {
            // On a group step only a decision in the group counts; status and assigned user are
            // not checked.
            if (stepGroupId != null) return decidedInGroup;
            // On an individual step, being assigned counts only with status Started, Completed or
            // Returned; any other status, including null, is false.
            if (assignedUserId == currentUserId
                && status is "Started"
                    or "Completed"
                    or "Returned")
                return true;
            return false;
        }
    }
}
