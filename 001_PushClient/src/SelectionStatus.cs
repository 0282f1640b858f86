/*
 * Selection states with explicit values; BallotedOut is 9 though declared fifth.
 */
namespace Push.Client
{
	public enum SelectionStatus
	{
		Inactive = 1,
		Active = 2,
		Suspended = 3,
		Withdrawn = 4,
		BallotedOut = 9,
		Voided = 5,
		Completed = 6,
		ResultsSet = 7,
		Settled = 8,
	}
}
