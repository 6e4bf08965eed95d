/*
 * Checks camera capture from end to end. Cameras named in a polled unit's data.xml, or added by
 * URL, are fetched over HTTP from local device servers. Each capture is stored in history files
 * under the data path, read back by a fresh CameraHistory, and shown on the camera details,
 * dashboard and server pages. The helpers make a one-colour JPEG, start a device server serving
 * files from a new folder, and register a camera or a polled unit. Config and ConsoleHost are
 * static and shared by every test, so each test sets LogCameras before it captures and stops its
 * servers in finally.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GarroZo;
using Xunit;

namespace Tests
{
	public class CameraTests
	{
		// A small real JPEG of one colour.
		static byte[] Jpeg(Color color)
		{
			// The image is 16 by 12 pixels; the tests only need the exact encoded bytes, which
			// they compare with what the history stores.
			using (var bitmap = new Bitmap(16, 12))
			using (var stream = new MemoryStream())
			{
				// The Graphics is disposed before Save, so the fill is finished before the bitmap
				// is encoded.
				using (var graphics = Graphics.FromImage(bitmap))
					graphics.Clear(color);
				bitmap.Save(stream, ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}

		// A device stand-in on a free port serving the given files from a fresh folder.
		static Peers.DeviceHttp Device(params object[] namesAndContents)
		{
			// A GUID in the folder name gives every call an empty folder of its own, so files
			// written for one server never appear on another.
			string folder = Path.Combine(ConsoleHost.Home, "camdev-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// Arguments come in name and content pairs; a byte array is written as binary,
			// anything else is cast to string, and a trailing name with no content is ignored.
			// With no arguments the folder stays empty, so every request to that server fails.
			for (int i = 0; i + 1 < namesAndContents.Length; i += 2)
			{
				var bytes = namesAndContents[i + 1] as byte[];
				if (bytes != null)
					File.WriteAllBytes(Path.Combine(folder, (string)namesAndContents[i]), bytes);
				else
					File.WriteAllText(Path.Combine(folder, (string)namesAndContents[i]), (string)namesAndContents[i + 1]);
			}
			// The requested port is 0; Url reads the actual port back from device.Port.
			return Peers.DeviceHttp.Start(folder, 0);
		}

		static string Url(Peers.DeviceHttp device, string name)
		{
			// Cameras are known by host and port, so each server's port gives its camera a
			// separate history folder named host#port.
			return "http://127.0.0.1:" + device.Port + "/" + name;
		}

		static CameraAddr Camera(string url)
		{
			ConsoleHost.Start();
			// A camera already registered for this URL, for example by an earlier test, is reused;
			// otherwise it is added with no name and no credentials.
			return CameraAddr.GetByImageURI(url) ?? CameraAddr.AddCameraAddr(url, null, null, null);
		}

		// A Fentetor unit naming two cameras (cameras are known by host and port: one stand-in each),
		// polled once so the console knows them.
		static ClimateAddr PollDeviceWithTwoCameras(Peers.DeviceHttp unit, Peers.DeviceHttp second)
		{
			// The data.xml names one camera on each server, plus one climate device; it must be
			// written before the poll reads it.
			File.WriteAllText(Path.Combine(unit.Folder, "data.xml"), "<server host='cam-unit' address='127.0.0.1' name='Cam unit' version='3.2.1' pversion='2' mac-address='00:11:22:33:44:77' company='Example' console-id='mx' tempunit='C' buzzer='0'><cameras><camera url='" + Url(unit, "cam1.jpg") + "' model='Cam A'/><camera url='" + Url(second, "cam2.jpg") + "' model='Cam B'/></cameras><devices><device id='D1' name='Rack 1' type='climate' available='1' index='0'><field key='TempC' value='21.5' niceName='Temperature (C)' min='-20' max='50' type='2'/></device></devices><alarms/></server>");
			ConsoleHost.Start();
			var addr = ClimateAddr.AddClimateAddr("127.0.0.1", TypeOfAddress.HTTP, unit.Port, "Cam unit", "", "", "False", 100, 300);
			// One poll reads the data.xml and registers the two camera URLs, so GetByImageURI can
			// find them afterwards.
			addr.Xml.Update(30);
			return addr;
		}

		[Fact]
		public void EachCameraNamedByTheDeviceIsCapturedIntoItsHistoryFiles()
		{
			byte[] red = Jpeg(Color.Red), blue = Jpeg(Color.Blue);
			var unit = Device("cam1.jpg", red);
			var second = Device("cam2.jpg", blue);
			try
			{
				Config.LogCameras = 0;
				ClimateAddr addr = PollDeviceWithTwoCameras(unit, second);
				foreach (var shot in new[] { Tuple.Create(unit, "cam1.jpg", red), Tuple.Create(second, "cam2.jpg", blue) })
				{
					// What the camera refresh thread calls for each camera in turn.
					var cam = CameraAddr.GetByImageURI(Url(shot.Item1, shot.Item2));
					// Update returns the id of the record it wrote. With LogCameras at 0 only the
					// latest record is kept, so that id is always 0.
					Assert.Equal(0, cam.History.Update(30));
					string folder = Path.Combine(Config.DataPath, "camera", "127.0.0.1#" + shot.Item1.Port);
					byte[] stored = File.ReadAllBytes(Path.Combine(folder, "assembly0"));
					// Only the tail of assembly0 is compared, because the file may hold other
					// bytes before the image.
					Assert.Equal(shot.Item3, stored.Skip(stored.Length - shot.Item3.Length).ToArray());
					// The time index holds 12 bytes for this one record.
					Assert.Equal(12, new FileInfo(Path.Combine(folder, "time.index0")).Length);
					// The server logs each request in requests.log, which proves the image came
					// over HTTP from the right server.
					Assert.Contains("GET /" + shot.Item2, File.ReadAllText(Path.Combine(shot.Item1.Folder, "requests.log")));
				}
				ClimateAddr.RemoveClimateAddr(addr);
			}
			finally
			{
				unit.Stop();
				second.Stop();
			}
		}

		[Fact]
		public void CapturedImagesAreServedAndShownOnTheCameraDashboardAndServerPages()
		{
			byte[] red = Jpeg(Color.Red);
			var unit = Device("cam1.jpg", red);
			// The second server has an empty folder, so fetching cam2.jpg fails with a 404 and
			// record 0 of that camera holds a failed state.
			var second = Device();
			try
			{
				Config.LogCameras = 0;
				ClimateAddr addr = PollDeviceWithTwoCameras(unit, second);
				var good = CameraAddr.GetByImageURI(Url(unit, "cam1.jpg"));
				var failed = CameraAddr.GetByImageURI(Url(second, "cam2.jpg"));
				good.History.Update(30);
				failed.History.Update(30);
				// The second poll runs after the captures, so the unit's new snapshot can refer to
				// them.
				addr.Xml.Update(30);	// the new snapshot names record 0 of each camera

				// GET /cam<id>-<record>: what the web server looks up and writes, or cam_red.png.
				Assert.Equal(red, CameraAddr.GetById(good.Id).History.GetSnapshotById(0).Image);
				Assert.NotEqual(CameraState.OK, CameraAddr.GetById(failed.Id).History.GetSnapshotById(0).State);
				Assert.True(File.Exists(Path.Combine(Util.InstallationDirectory, "static", "cam_red.png")));

				// Render takes the query as key and value pairs; here only the camera id is given.
				string details = ConsoleHost.Render(new WebpageCameraDetails(), "id", good.Id.ToString());
				// Record 0 is shown as snapshot 1 of 1, so the display count is one-based.
				Assert.Contains("Viewing snapshot 1 / 1", details);
				Assert.Contains("src='cam" + good.Id + "-0'", details);
				// A failed record is rendered with an error message rather than an image.
				Assert.Contains("Error Message:", ConsoleHost.Render(new WebpageCameraDetails(), "id", failed.Id.ToString(), "snapshotId", "0"));

				// Shown images come with the script that rotates them.
				Config.ShowDashboardCameras = true;
				string dashboard = ConsoleHost.Render(new WebpageDashboard());
				Assert.Contains("cam" + good.Id + "-0", dashboard);
				Assert.Contains("<script type='text/javascript'>", dashboard);
				Assert.Contains("document.getElementById('img'+i)", dashboard);
				string server = ConsoleHost.Render(new WebpageServerDetails(), "serverId", addr.Id.ToString());
				Assert.Contains("src='cam" + good.Id + "-0'", server);
				// The server page shows the failed camera's 404 error text next to the good
				// camera's image.
				Assert.Contains("The remote server returned an error: (404) Not Found.", server);
				ClimateAddr.RemoveClimateAddr(addr);
			}
			finally
			{
				unit.Stop();
				second.Stop();
			}
		}

		[Fact]
		public void HistoryKeepsTheLatestOrAccumulatesAndIsReadBackAfterRestart()
		{
			byte[] red = Jpeg(Color.Red), green = Jpeg(Color.Green);
			var device = Device("cam.jpg", red);
			try
			{
				var cam = Camera(Url(device, "cam.jpg"));
				// At 1 every capture is appended as a new record instead of replacing the last
				// one.
				Config.LogCameras = 1;
				Assert.Equal(0, cam.History.Update(30));
				File.WriteAllBytes(Path.Combine(device.Folder, "cam.jpg"), green);
				System.Threading.Thread.Sleep(1000); // records keep their time to the second
				// The green image is fetched one second after the red one, so its record carries a
				// later time than record 0.
				Assert.Equal(1, cam.History.Update(30));
				// Capturing the same green image again still adds a record, with id 2.
				Assert.Equal(2, cam.History.Update(30));
				// The next expected id equals the number of records, here 3.
				Assert.Equal(3, cam.History.GetNextExpectedSnapshotId());
				// The first record has no previous record and the last has no next one; both ends
				// return -1.
				Assert.Equal(new[] { -1, 0, 1 }, new[] { cam.History.GetPrevSnapshotId(0), cam.History.GetPrevSnapshotId(1), cam.History.GetPrevSnapshotId(2) });
				Assert.Equal(new[] { 1, 2, -1 }, new[] { cam.History.GetNextSnapshotId(0), cam.History.GetNextSnapshotId(1), cam.History.GetNextSnapshotId(2) });
				// A sampled window between two records holds none of them.
				DateTime t0 = cam.History.GetSnapshotById(0).FetchTime, t1 = cam.History.GetSnapshotById(1).FetchTime;
				// The window starts one tick after record 0 and ends one tick before record 1, so
				// neither record can fall inside it.
				Assert.Empty(cam.History.GetSampledSnapshotRange(t0.AddTicks(1), t1.AddTicks(-1), 2));

				// A restart reads the files back.
				var restarted = new CameraHistory(cam);
				int count;
				DateTime first, last;
				restarted.GetGeneralInfo(out count, out first, out last);
				Assert.Equal(3, count);
				Assert.Equal(red, restarted.GetSnapshotById(0).Image);
				Assert.Equal(green, restarted.GetSnapshotById(2).Image);
				// An id past the last record gives null rather than an exception.
				Assert.Null(restarted.GetSnapshotById(3));
				string page = ConsoleHost.Render(new WebpageCameraDetails(), "id", cam.Id.ToString(), "snapshotId", "1");
				// For snapshot 1 the details page links to records 0 and 2.
				Assert.Contains("snapshotId=0'>Prev Snapshot", page);
				Assert.Contains("snapshotId=2'>Next Snapshot", page);

				// With logcameras off only the latest image is kept.
				Config.LogCameras = 0;
				// With logging off, the next capture replaces the whole history with one record,
				// which holds the green image the server still serves.
				Assert.Equal(0, cam.History.Update(30));
				Assert.Equal(1, cam.History.GetNextExpectedSnapshotId());
				Assert.Equal(green, cam.History.GetSnapshotById(0).Image);
				// A fresh reader also sees a single record, so the files on disk were cut back as
				// well.
				Assert.Equal(1, new CameraHistory(cam).GetNextExpectedSnapshotId());
			}
			finally
			{
				// The setting is static, so it is set back to 0 for the other tests.
				Config.LogCameras = 0;
				device.Stop();
			}
		}

		[Fact]
		public void FailedCapturesAreRecordedWithTheirState()
		{
			Config.LogCameras = 1;
			try
			{
				// The file is gone.
				var device = Device();
				// The server folder is empty, so this request returns 404.
				var gone = Camera(Url(device, "gone.jpg"));
				gone.History.Update(30);
				// With the server stopped, the next update's connection is refused.
				device.Stop();
				// Reading through a new CameraHistory shows that the failed capture was written to
				// the files with its state and message.
				var snap = new CameraHistory(gone).GetSnapshotById(0);
				Assert.Equal(CameraState.NotAvailable, snap.State);
				Assert.Null(snap.Image);
				Assert.Contains("(404)", snap.ErrorMsg);

				// Nobody listens any more.
				gone.History.Update(30);
				// A refused connection is recorded as Other, not as NotAvailable.
				Assert.Equal(CameraState.Other, gone.History.LastSnapshot.State);

				// The camera accepts the connection but never answers.
				var silent = new TcpListener(IPAddress.Loopback, 0);
				silent.Start();
				try
				{
					var slow = Camera("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/cam.jpg");
					// The argument is the timeout in seconds; the record keeps it, so its Timeout
					// is 1.
					slow.History.Update(1);
					Assert.Equal(CameraState.Timeout, slow.History.LastSnapshot.State);
					Assert.Equal(1, slow.History.LastSnapshot.Timeout);
				}
				finally
				{
					silent.Stop();
				}
			}
			finally
			{
				Config.LogCameras = 0;
			}
		}

		[Fact]
		public void CameraCredentialsFromTheConfigPageAreUsedAndKeptInCamerasXml()
		{
			byte[] red = Jpeg(Color.Red);
			// The server is given a credentials file holding user and password. The first capture,
			// made without them, does not succeed.
			var device = Device("cam.jpg", red, "credentials", "camuser:cam pass");
			try
			{
				Config.LogCameras = 0;
				var cam = Camera(Url(device, "cam.jpg"));
				cam.History.Update(30);
				Assert.NotEqual(CameraState.OK, cam.History.LastSnapshot.State);

				// Posting the config page with the camera id stores the user and password on the
				// camera, and the next capture succeeds.
				ConsoleHost.Render(new WebpageConfig(), "methodPost", "", "id", cam.Id.ToString(), "camUser", "camuser", "camPass", "cam pass");
				cam.History.Update(30);
				Assert.Equal(red, cam.History.LastSnapshot.Image);

				// cameras.xml keeps them for the next start, which loads them as the camera is added.
				string xml = File.ReadAllText(Path.Combine(Util.ProductPreferencePath, "cameras.xml"));
				Assert.Contains("<caemras>", xml);
				Assert.Contains("ImageUrl=\"" + Url(device, "cam.jpg") + "\"", xml);
				string user, password;
				// Credentials are looked up by the camera's host name and IP address.
				CameraAddr.LoadCameraAddr(cam.HostName, cam.HostIPAddress, out user, out password);
				Assert.Equal("camuser", user);
				Assert.Equal("cam pass", password);

				// Cameras without a reverse name are kept under their IP address, each with its own credentials.
				var ops = Camera("http://127.0.0.2:" + device.Port + "/cam.jpg");
				Camera("http://127.0.0.3:" + device.Port + "/cam.jpg");
				ConsoleHost.Render(new WebpageConfig(), "methodPost", "", "id", ops.Id.ToString(), "camUser", "ops", "camPass", "ops pass");
				CameraAddr.LoadCameraAddr(ops.HostName, ops.HostIPAddress, out user, out password);
				Assert.Equal("ops", user);
				// The .3 camera is written to cameras.xml even though it has no credentials.
				Assert.Contains("Address=\"127.0.0.3\"", File.ReadAllText(Path.Combine(Util.ProductPreferencePath, "cameras.xml")));
				// Credentials given as a camera is added are kept, though cameras.xml does not list it.
				var own = CameraAddr.AddCameraAddr("http://127.0.0.4:" + device.Port + "/cam.jpg", null, "own", "own pass");
				Assert.Equal("own", own.Username);
				Assert.Equal("own pass", own.Password);
				// The .invalid host never resolves, so adding the camera fails at once with a
				// fixed message that names the host.
				var error = Assert.Throws<CameraAddrException>(() => CameraAddr.AddCameraAddr("http://nosuchcam.invalid:18426/g.jpg", null, null, null));
				Assert.Equal("Unable to resolve IP address for nosuchcam.invalid", error.Message);

				// A posted mask leaves the password as it is.
				ConsoleHost.Render(new WebpageConfig(), "methodPost", "", "id", cam.Id.ToString(), "camUser", "camuser", "camPass", "********");
				Assert.Equal("cam pass", cam.Password);
			}
			finally
			{
				device.Stop();
			}
		}
	}
}
