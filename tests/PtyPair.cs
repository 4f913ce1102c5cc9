/*
 * Builds the test cabling. PtyPair links two socat pseudo-terminals at unique /tmp paths, and
 * DeviceFixture puts a ModbusSlave on end B and the library's port on end A.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CK_ModbusRtu;
using ModbusRtuStubs;

namespace CK_ModbusRtu.Tests
{
    // The cable: a socat pseudo-terminal pair, ends A and B.
    public class PtyPair : IDisposable
    {
        private static int count;
        private readonly Process socat;
        public readonly string A;
        public readonly string B;

        public PtyPair()
        {
            // The process ID plus an interlocked counter keeps names apart across concurrent pairs
            // and test processes.
            string name = "/tmp/ttyCK-test-" + Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref count);
            A = name + "a";
            B = name + "b";
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B);
            // Polls at most 100 × 20 ms = 2 s for both links.
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(20);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
        }
    }

    // The stand-in device on end B, and the library's port open on end A.
    public class DeviceFixture : IDisposable
    {
        public readonly PtyPair Pair = new PtyPair();
        public readonly CCK_ModbusRtu Rtu = new CCK_ModbusRtu();
        private readonly ModbusSlave slave;

        public DeviceFixture()
        {
            slave = new ModbusSlave(Pair.B);
            slave.Start();
            Rtu.Open(Pair.A, 19200, System.IO.Ports.Parity.None);
        }

        public void Dispose()
        {
            // Closes both ports before killing socat. Stop joins the serving thread, which sees
            // running cleared after at most one 100 ms read timeout.
            Rtu.Close();
            slave.Stop();
            Pair.Dispose();
        }
    }
}
