/*
 * Immutable carrier for one attachment row. The constructor copies each argument into a get-only
 * property without checks, so any reference value may be null.
 */
namespace TalroNix.OnePassword
{
	/// <summary>
	/// Represents a 1P SQLite attachment row.
	/// </summary>
	internal sealed class LocalAttachment
	{
		public LocalAttachment(string itemUuid, string attachmentUuid, long createdAt, long updatedAt, byte[] overview, byte[] icon, byte[] content, string title, string encryptionKeyId)
		{
			this.ItemUuid = itemUuid;
			this.AttachmentUuid = attachmentUuid;
			this.CreatedAt = createdAt;
			this.UpdatedAt = updatedAt;
			this.Overview = overview;
			this.Icon = icon;
			this.Content = content;
			this.Title = title;
			this.EncryptionKeyId = encryptionKeyId;
		}

		public string AttachmentUuid { get; }

		public string ItemUuid { get; }

		public long UpdatedAt { get; }

		public long CreatedAt { get; }
		/// <summary>
		/// When this is null, the importer uses Title as the file name instead of decrypting one
		/// from it.
		/// </summary>
		public byte[] Overview { get; }
		public byte[] Icon { get; }

		public byte[] Content { get; }

		public string Title { get; }

		public string EncryptionKeyId { get; }
	}
}
