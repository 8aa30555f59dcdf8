/*
 * Checks that dropped directory paths are counted per add and are matched without regard to case.
 */
using Elbenix.AirMount;
using Xunit;

namespace AirMount.Tests
{
	public class UserActionsTests
	{
		[Fact]
		public void DragDropPathsAreCountedAndMatchedIgnoringCase()
		{
			var actions = new UserActions();
			actions.AddDirectoryPath(@"C:\Users\me\Pictures");
			actions.AddDirectoryPath(@"C:\Users\me\Pictures");
			actions.AddDirectoryPath(null);

			// Two adds need two removes, so after one removal the path is still found; a null or
			// empty path never matches.
			actions.RemoveDirectoryPath(@"c:\users\ME\pictures");
			Assert.True(actions.HasDirectoryPath(@"C:\USERS\me\Pictures"));

			actions.RemoveDirectoryPath(@"C:\Users\me\Pictures");
			Assert.False(actions.HasDirectoryPath(@"C:\Users\me\Pictures"));
			Assert.False(actions.HasDirectoryPath(""));
		}
	}
}
