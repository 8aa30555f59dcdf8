// Stand-in for the Cognito identity credentials of the AWS SDK: the analytics service they
// served is retired, so no identity pool is ever asked for credentials.
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
	/// <summary>
	/// Credentials tied to a Cognito identity pool. The pool can no longer be reached, so asking
	/// for credentials fails.
	/// </summary>
	public class CognitoAWSCredentials : AWSCredentials
	{
		private readonly string identityPoolId;
		private readonly RegionEndpoint region;

		public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
		{
			this.identityPoolId = identityPoolId;
			this.region = region;
		}

		public override ImmutableCredentials GetCredentials()
		{
			throw new AmazonClientException(string.Format(
				"Identity pool {0} in {1} cannot be reached: the analytics service is retired",
				identityPoolId, region != null ? region.SystemName : "no region"));
		}
	}
}
