using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static NimbusWS.NimbusWS;

namespace NimbusWS.Tests
{
    /// <summary>
    /// Joining the "service" collection is what makes xUnit inject the shared fixture into the
    /// constructor.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        readonly ServiceFixture fixture;
        readonly NimbusWS service = new NimbusWS();

        public ServiceTests(ServiceFixture serviceFixture)
        {
            fixture = serviceFixture;
        }

        [Fact]
        public void ConnectsAndGetsTheInitialData()
        {
            Assert.True(service.IsConnectedToNimbusServer());
            List<string> log = service.GetEventLog();
            Assert.Contains(log, line => line.EndsWith("Nimbus WebService Application start"));
            Assert.Contains(log, line => line.EndsWith("Got all initial data from Nimbus Alarm Server"));
        }

        /// <summary>
        /// Handle and ReceiverTypeHandle are both -1, so the receiver is new and its type is given
        /// only by name. Callers pass type names in varying case and expect the canonical spelling
        /// back.
        /// </summary>
        static cReceiver Receiver(string name, string type, params string[] settings)
        {
            return new cReceiver
            {
                ReceiverName = name, Handle = -1, Enabled = true, ReceiverTypeHandle = -1, ReceiverTypeName = type,
                BackupReceiver = "", FileDateTimeStamp = new DateTime(2026, 5, 6, 7, 8, 9), KeepAliveInterval = 30, Setting = settings
            };
        }

        [Fact]
        public void ManagesReceivers()
        {
            // Receivers left by earlier tests are loaded first, so the counts below are relative
            // to them.
            Assert.True(service.LoadReceivers() >= 0);
            int count = service.GetReceiverCount();
            int alice = service.AddReceiver(Receiver("R-Alice", "sms", "+4670111"));
            int bob = service.AddReceiver(Receiver("R-Bob", "E-MAIL", "bob@example.org", "cc"));
            Assert.NotEqual(-1, alice);
            Assert.NotEqual(alice, bob);
            // A name that differs only in case is rejected with -1, so receiver names are unique
            // ignoring case.
            Assert.Equal(-1, service.AddReceiver(Receiver("r-alice", "SMS")));
            Assert.Equal(count + 2, service.GetReceiverCount());

            // The first receiver added appears at index count, so new receivers go to the end of
            // the list.
            Assert.Equal("R-Alice", service.GetReceiverByIndex(count).ReceiverName);
            cReceiver read = service.GetReceiverByHandle(bob);
            Assert.Equal("R-Bob", read.ReceiverName);
            Assert.Equal("E-mail", read.ReceiverTypeName);
            // Two settings were given, and the read-back pads them with empty strings to four
            // entries.
            Assert.Equal(new[] { "bob@example.org", "cc", "", "" }, read.Setting);
            Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), read.FileDateTimeStamp);
            // Assert.Same shows that a case-insensitive name lookup returns the very object the
            // handle lookup returned.
            Assert.Same(read, service.GetReceiverByName("r-bob"));
            Assert.Contains(service.GetAllReceivers(), r => r.Handle == alice);

            // The update reuses the existing handle and changes the type from E-mail to Pager and
            // the keep-alive from 30 to 120.
            cReceiver update = Receiver("R-Bob", "Pager", "555");
            update.Handle = bob;
            update.KeepAliveInterval = 120;
            Assert.True(service.UpdateReceiver(update));
            Assert.True(service.EnableOrDisableReceiver(-1, "R-Bob", false));
            // Reloading from the server shows the update and the disable were stored there, and
            // the count is still count + 2.
            Assert.Equal(count + 2, service.LoadReceivers());
            read = service.GetReceiverByHandle(bob);
            Assert.Equal("Pager", read.ReceiverTypeName);
            Assert.Equal(120, read.KeepAliveInterval);
            Assert.False(read.Enabled);
            Assert.True(service.EnableOrDisableReceiver(bob, "", true));
            Assert.True(service.GetReceiverByHandle(bob).Enabled);

            // A clone copies the source's settings under the new name. Cloning to a name already
            // in use gives -1.
            int clone = service.CloneReceiver(alice, "", "R-Carol");
            Assert.Equal(new[] { "+4670111", "", "", "" }, service.GetReceiverByHandle(clone).Setting);
            Assert.Equal(-1, service.CloneReceiver(alice, "", "R-Bob"));

            Assert.True(service.DeleteReceiver(alice, ""));
            Assert.True(service.DeleteReceiver(-1, "R-Carol"));
            // Deleting a receiver that is already gone returns false.
            Assert.False(service.DeleteReceiver(-1, "R-Carol"));
            // The second receiver is left behind, so this test raises the shared count by one.
            Assert.Equal(count + 1, service.LoadReceivers());
            Assert.Null(service.GetReceiverByName("R-Alice"));
        }

        /// <summary>
        /// Builds a profile with nine day schedules, of which the first eight are in use, and two
        /// periods on day 1. It also has two parallel receivers and two sequential ones, where only
        /// the first requests confirmation, plus one condition and systems 1 and 5.
        /// </summary>
        static cProfile Profile(string name)
        {
            List<cDaySchedule> days = Enumerable.Range(0, 9).Select(i => new cDaySchedule { InUse = i < 8, Periods = new List<cOnOff>() }).ToList();
            days[1].Periods.Add(new cOnOff { StartTime = 480, StopTime = 1020 });
            days[1].Periods.Add(new cOnOff { StartTime = 1200, StopTime = 1380 });
            return new cProfile
            {
                ProfileName = name, Handle = -1, Enabled = true, IncludeActiveAlarms = true, UseTimeSchedule = true,
                ParallellReceivers = new[] { "Alice", "Bob" },
                SequentialReceivers = new[] { new cSequentialReceiver { ReceiverName = "Carol", RequestConfirmation = true },
                                              new cSequentialReceiver { ReceiverName = "Dave" } },
                Conditions = new[] { "Area=North" }, System = new List<int> { 1, 5 }, DaySchedule = days,
                AutoBlockTime = 600, FileDateTimeStamp = new DateTime(2026, 1, 2, 3, 4, 5)
            };
        }

        [Fact]
        public void ManagesProfiles()
        {
            Assert.True(service.LoadProfiles() >= 0);
            int count = service.GetProfileCount();
            int night = service.AddProfile(Profile("P-Night"));
            int day = service.AddProfile(Profile("P-Day"));
            Assert.NotEqual(-1, night);
            Assert.NotEqual(night, day);
            // As with receivers, a profile name differing only in case gives -1.
            Assert.Equal(-1, service.AddProfile(Profile("p-night")));
            Assert.Equal(count + 2, service.GetProfileCount());

            Assert.Equal("P-Night", service.GetProfileByIndex(count).ProfileName);
            cProfile read = service.GetProfileByHandle(night);
            Assert.Equal(new[] { "Alice", "Bob" }, read.ParallellReceivers);
            Assert.Equal(new[] { "Carol", "Dave" }, read.SequentialReceivers.Select(s => s.ReceiverName));
            Assert.Equal(new[] { true, false }, read.SequentialReceivers.Select(s => s.RequestConfirmation));
            // Conditions come back padded to six entries with "*".
            Assert.Equal(new[] { "Area=North", "*", "*", "*", "*", "*" }, read.Conditions);
            Assert.Equal(new[] { 1, 5 }, read.System);
            Assert.Equal(600, read.AutoBlockTime);
            Assert.Equal(new[] { 480, 1200 }, read.DaySchedule[1].Periods.Select(p => p.StartTime));
            Assert.Equal(new[] { 1020, 1380 }, read.DaySchedule[1].Periods.Select(p => p.StopTime));
            // The in-use flags survive the round trip: true for the first eight days and false for
            // the ninth.
            Assert.Equal(Enumerable.Range(0, 9).Select(i => i < 8), read.DaySchedule.Select(d => d.InUse));
            Assert.Same(read, service.GetProfileByName("p-night"));
            Assert.Contains(service.GetAllProfiles(), p => p.Handle == day);

            cProfile update = Profile("P-Day");
            update.Handle = day;
            update.ParallellReceivers = new[] { "Erin" };
            Assert.True(service.UpdateProfile(update));
            Assert.True(service.EnableOrDisableProfile(-1, "P-Day", false));
            Assert.Equal(count + 2, service.LoadProfiles());
            read = service.GetProfileByHandle(day);
            Assert.Equal(new[] { "Erin" }, read.ParallellReceivers);
            Assert.False(read.Enabled);

            int clone = service.CloneProfile(night, "", "P-Weekend");
            // The clone keeps the source's system list.
            Assert.Equal(new[] { 1, 5 }, service.GetProfileByHandle(clone).System);
            Assert.Equal(-1, service.CloneProfile(night, "", "P-Day"));

            Assert.True(service.DeleteProfile(night, ""));
            Assert.True(service.DeleteProfile(-1, "P-Weekend"));
            Assert.False(service.DeleteProfile(-1, "P-Weekend"));
            // P-Day stays behind, for a net change of one profile.
            Assert.Equal(count + 1, service.LoadProfiles());
        }

        [Fact]
        public void ReadsReceiverTypes()
        {
            // The data file defines three types, and the service keeps them in file order.
            Assert.Equal(3, service.LoadReceiverTypes());
            Assert.Equal(3, service.GetReceiverTypeCount());
            cReceiverType email = service.GetReceiverTypeByIndex(1);
            Assert.Equal("E-mail", email.ReceiverTypeName);
            Assert.Equal("SMTP", email.Algorithm);
            Assert.Equal("mail.tpl", email.TemplateFileName);
            Assert.Equal(160, service.GetReceiverTypeByHandle(1).Limit);
            // The name lookup ignores case.
            Assert.Equal("DE", service.GetReceiverTypeByName("pager").Country);
            // An index past the end gives null rather than throwing.
            Assert.Null(service.GetReceiverTypeByIndex(3));
            Assert.Equal(new[] { "SMS", "E-mail", "Pager" }, service.GetAllReceiverTypes().Select(t => t.ReceiverTypeName));
        }

        [Fact]
        public void ReadsSCADASystems()
        {
            Assert.Equal(2, service.LoadSCADASystems());
            Assert.Equal(2, service.GetSCADASystemCount());
            Assert.Equal("Plant", service.GetSCADASystemByIndex(0).Name);
            Assert.Equal("Water treatment control system", service.GetSCADASystemByHandle(1).Description);
            // A handle that no system has gives null.
            Assert.Null(service.GetSCADASystemByHandle(7));
            Assert.Equal(new[] { 0, 1 }, service.GetAllSCADASystems().Select(s => s.Handle));
        }

        [Fact]
        public void SendsMessages()
        {
            service.LoadReceivers();
            int handle = service.AddReceiver(Receiver("M-Frank", "SMS", "+4670222"));
            // A message is addressed by receiver handle or, with -1, by receiver name ignoring
            // case. Each call returns a new positive message handle.
            int first = service.SendMessage(handle, "", "Pump 3 stopped", 0);
            int second = service.SendMessage(-1, "m-frank", "Pump 3 running", 0);
            Assert.True(first > 0);
            Assert.NotEqual(first, second);
            // An unknown receiver name gives -1.
            Assert.Equal(-1, service.SendMessage(-1, "Nobody", "lost", 0));
            Assert.True(AlarmServerProcess.WaitFor(() => fixture.AlarmServer.Printed("Message " + second + " to M-Frank: Pump 3 running")));
            // Ten sends run at once on parallel threads. All ten must return distinct handles
            // newer than second, so concurrent callers never share or reuse a handle.
            int[] together = Enumerable.Range(0, 10).AsParallel().WithDegreeOfParallelism(10).Select(i => service.SendMessage(handle, "", "Tank " + i, 0)).ToArray();
            Assert.Equal(10, together.Where(h => h > second).Distinct().Count());
            service.DeleteReceiver(handle, "");
        }

        /// <summary>
        /// The '|' in Name is expected back as '_' once the event returns from the server.
        /// </summary>
        static cAlarmEvent Alarm(int type, string tag)
        {
            return new cAlarmEvent
            {
                EventType = type, Date = "2026-12-13", Time = "10:11:12", Tag = tag, Area = "North", Category = "Pumps",
                Name = "Pump|3", Description = "Pump stopped", Status = "Active", SCADASystemHandle = 1
            };
        }

        [Fact]
        public void QueuedAlarmsComeBackAsEvents()
        {
            Assert.True(service.SubscribeForNimbusAlarmEvents(true));
            int last = service.GetLastNimbusAlarmEventIndex();
            Assert.True(service.QueueAlarm(Alarm(1, "T1"), 0));
            Assert.True(service.QueueAlarm(Alarm(2, "T2"), 0));
            // The third call, with event type 3, returns false, and only two events are expected
            // back.
            Assert.False(service.QueueAlarm(Alarm(3, "T3"), 0));
            // Events arrive asynchronously, and the last index grows by one for each event
            // received.
            Assert.True(AlarmServerProcess.WaitFor(() => service.GetLastNimbusAlarmEventIndex() == last + 2));

            int index = last;
            // GetNimbusAlarmEvents returns the events newer than index and moves index up to the
            // newest. Calling again with the moved index returns nothing.
            List<cNimbusAlarmEvent> events = service.GetNimbusAlarmEvents(ref index);
            Assert.Equal(last + 2, index);
            Assert.Equal(new[] { "T1", "T2" }, events.Select(e => e.Tag));
            // Event type 2 comes back as Acked.
            Assert.Equal(cNimbusAlarmEvent.AlarmEventType.Acked, events[1].alarmEventType);
            // The Date and Time strings are combined into the SCADA timestamp.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 11, 12), events[0].TimeStampFromSCADA);
            Assert.Equal(1, events[0].System);
            Assert.Equal("Pump_3", events[0].Name);
            Assert.Equal("Pump stopped", events[0].Description);
            Assert.NotEqual(events[0].EventId, events[1].EventId);
            Assert.Empty(service.GetNimbusAlarmEvents(ref index));
        }

        [Fact]
        public void KeepsAtMostMaxNimbusAlarmEvents()
        {
            service.SubscribeForNimbusAlarmEvents(true);
            int last = service.GetLastNimbusAlarmEventIndex();
            foreach (string tag in new[] { "A", "B", "C", "D", "E" })
                service.QueueAlarm(Alarm(1, tag), 0);
            Assert.True(AlarmServerProcess.WaitFor(() => service.GetLastNimbusAlarmEventIndex() == last + 5));

            // Index -1 asks for every event still kept. After five new events only the newest
            // three remain.
            int index = -1;
            Assert.Equal(new[] { "C", "D", "E" }, service.GetNimbusAlarmEvents(ref index).Select(e => e.Tag));
        }

        [Fact]
        public void AbortsAll()
        {
            Assert.True(service.AbortAll("operator", 0));
            // A null user reaches the server as an empty name, as the second log line checked
            // below shows.
            Assert.True(service.AbortAll(null, 0));
            Assert.True(AlarmServerProcess.WaitFor(() => fixture.AlarmServer.Printed("Abort all by 'operator'")));
            Assert.True(AlarmServerProcess.WaitFor(() => fixture.AlarmServer.Printed("Abort all by ''")));
        }

        [Fact]
        public void ReadsIniParameters()
        {
            Assert.Equal("COM3", service.GetIniParameter("modem", "PORT", "none", 0));
            Assert.Equal("Demo site", service.GetIniParameter("General", "SiteName", "", 0));
            Assert.Equal("none", service.GetIniParameter("Modem", "Parity", "none", 0));
        }

        [Fact]
        public void ReadsRunningApps()
        {
            Assert.True(service.GetRunningApp(5, 0));
            Assert.False(service.GetRunningApp(2, 0));
            Assert.True(service.GetRunningApp(31, 0));
            // Index 32 is beyond the 32 slots numbered 0 to 31 and reads false.
            Assert.False(service.GetRunningApp(32, 0));
            // One request returns all 32 flags. In the data file, applications 0, 1, 5 and 31 are
            // running.
            bool[] apps = service.GetRunningApps(0);
            Assert.Equal(32, apps.Length);
            Assert.Equal(new[] { 0, 1, 5, 31 }, Enumerable.Range(0, 32).Where(i => apps[i]));
        }

        [Fact]
        public void AnswersTheKeepalive()
        {
            Assert.True(AlarmServerProcess.WaitFor(() => fixture.AlarmServer.Printed("answered the connect test")));
            Assert.True(service.IsConnectedToNimbusServer());
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port, which is released again before
            // being returned.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectsToTheSecondServerReconnectsAndChecksTheProtocolVersion()
        {
            int port = FreePort();
            TcpSocketClient client;
            using (new AlarmServerProcess(port))
            {
                client = new TcpSocketClient("127.0.0.1,127.0.0.1", FreePort() + "," + port, 1000, 300, 3000, false, 10);
                Assert.True(client.WaitForConnectionAttempt());
                Assert.True(client.IsConnectedAndFine());
            }
            Assert.True(AlarmServerProcess.WaitFor(() => !client.IsConnectedAndFine()));
            using (new AlarmServerProcess(port))
            {
                Assert.True(AlarmServerProcess.WaitFor(() => client.IsConnectedAndFine()));
                client.Shutdown();
                // An unresolvable second host does not prevent a successful attempt on the first.
                client = new TcpSocketClient("127.0.0.1,no-such-host.invalid", port.ToString(), 1000, 300, 3000, false, 10);
                Assert.True(client.WaitForConnectionAttempt());
                client.Shutdown();
            }

            using (new AlarmServerProcess(port, "21"))
            {
                client = new TcpSocketClient("127.0.0.1", port.ToString(), 1000, 300, 3000, false, 10);
                Assert.False(client.WaitForConnectionAttempt());
                Assert.False(client.IsConnectedAndFine());
                client.Shutdown();
            }
            // The fixture's shared connection still works after these extra clients and servers.
            Assert.Equal(2, service.LoadSCADASystems());
        }
    }
}
