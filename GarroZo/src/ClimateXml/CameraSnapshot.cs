/*
 * Ties one camera image URI from a server snapshot to its on-disk history record. Construction
 * resolves the CameraAddr for the URI or registers a new one, and RecordId starts as either the
 * newest stored id or the id given. RetrieveImage, run directly or on its own thread via
 * ThreadedImageRetrieval, performs one history Update and stores the returned id. ImageFile is
 * null until a record id is known.
 */
using System.Threading;

namespace GarroZo.ClimateXml
{
	public class CameraSnapshot
	{
		private CameraSnapshot()
		{
		}

		public CameraSnapshot(ServerSnapshot ss, string imageURI,
								string model)
		{
			this.ParentServer = ss;
			this.ImageURI = imageURI;
			this.Model = model;
			this.RecordId = -1;
			GetCameraAddr();
			if (this.SourceAddress != null)
				this.RecordId = this.SourceAddress.History.GetNextExpectedSnapshotId() - 1;
		}

		public CameraSnapshot(ServerSnapshot ss, string imageURI,
			string model, int recordId)
		{
			this.ParentServer = ss;
			this.ImageURI = imageURI;
			this.Model = model;
			this.RecordId = recordId;
			GetCameraAddr();
		}

		public ServerSnapshot ParentServer { get; private set; }
		public CameraAddr SourceAddress { get; private set; }
		public string ImageFile
		{
			get
			{
				if (SourceAddress == null || this.RecordId < 0)
					return null;
				// Example: camera id 3 and record 12 give "cam3-12".
				return string.Format("cam{0}-{1}",
					SourceAddress.Id, RecordId);
			}
		}
		public int CameraId
		{
			get
			{
				if (SourceAddress == null)
					return -1;
				else
					return SourceAddress.Id;
			}
		}

		public string ImageURI { get; private set; }
		public string Model { get; private set; }
		public int RecordId { get; private set; }

		private void GetCameraAddr()
		{
			SourceAddress = CameraAddr.GetByImageURI(ImageURI);
			if (SourceAddress == null)
			{
				try
				{
					// If registration fails, SourceAddress stays null; CameraId is then -1, and
					// ImageFile is null.
					SourceAddress = CameraAddr.AddCameraAddr(ImageURI, null, null, null);
				}
				catch
				{
					SourceAddress = null;
				}
			}
		}

		public void ThreadedImageRetrieval()
		{
			// Returns immediately, and RecordId changes later on the worker thread.
			Thread retrieveThread = new Thread(new ThreadStart(RetrieveImage));
			retrieveThread.Name = string.Format("Retrieve Camera Image {0}", ImageURI);
			retrieveThread.Start();
		}

		public void RetrieveImage()
		{
			if (this.SourceAddress != null)
				this.RecordId = this.SourceAddress.History.Update(30);

			// -2 marks a retrieval that ran but left no stored record, distinct from the -1 set at
			// construction.
			if (this.RecordId < 0)
				this.RecordId = -2;
		}
	}
}
