namespace ADBusinessLogic.Library
{
    // Tells whether a group-members response must be treated as partial.
    internal static class GroupSyncTally
    {
        // True when any uncertainty was observed this call:
        //   groupListFetchFailed — the group list itself could not be fetched.
        //   notFound  — groups that could not be verified.
        //   heldByThreshold — rebuilds withheld by the removal threshold.
        //   failed    — any other per-group failure.
        public static bool IsPartial(bool groupListFetchFailed, int notFound, int heldByThreshold, int failed)
        {
            // Any single nonzero count is enough. Negative counts are treated like zero.
            return groupListFetchFailed || notFound > 0 || heldByThreshold > 0 || failed > 0;
        }
    }
}
