/*
 * Supplies AWS session credentials that start from keys handed in by the caller and, when the SDK
 * asks for a refresh, fetch new ones through the current user's project access request.
 */
using System;
using LitJson;
using ralveto;
using ralveto.scene;

namespace amazon.lib {
	internal class RefreshingSessionAWSCredentials : Amazon.Runtime.RefreshingAWSCredentials {
		private User currentUser;

		public RefreshingSessionAWSCredentials(User currentUser,
				string awsAccessKeyId,
				string awsSecretAccessKey,
				string token, DateTime expiration) {
			// Empty strings are rejected just like null, each with ArgumentNullException naming
			// the argument.
			if (string.IsNullOrEmpty(awsAccessKeyId)) {
				throw new ArgumentNullException("awsAccessKeyId");
			}

			if (string.IsNullOrEmpty(awsSecretAccessKey)) {
				throw new ArgumentNullException("awsSecretAccessKey");
			}

			if (string.IsNullOrEmpty(token)) {
				throw new ArgumentNullException("token");
			}

			this.currentUser = currentUser;
			// Seeding the base class state means the first request uses these keys without a
			// refresh.
			this.currentState = new CredentialsRefreshState(
				new Amazon.Runtime.ImmutableCredentials(awsAccessKeyId,
					awsSecretAccessKey, token), expiration);
		}

		protected override CredentialsRefreshState GenerateNewCredentials() {
			JsonData json = null;
			// A refused access ends the storage request that needed the keys, with the server's reason.
			var result = currentUser.projectGetAccess(ref json);
			if (!result.IsSucceeded || json == null)
				throw new ResultException("Request 'amazon.getAccess' failed : " + result);
			string key = (string)json["AccessKeyId"];
			string secret = (string)json["SecretAccessKey"];
			string token = (string)json["SessionToken"];
			// The expiry is set locally from the configured lifetime counted from now, not taken
			// from the response.
			var expiration = DateTime.UtcNow.AddMinutes(S3Sample.settings.TokenLifeTimeMinutes);
			return new CredentialsRefreshState(
				new Amazon.Runtime.ImmutableCredentials(key, secret, token), expiration);
		}
	}
}
