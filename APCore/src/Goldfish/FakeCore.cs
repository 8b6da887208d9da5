/*
 * Supplies the Core that a CommsAPI built with its public constructor hands to its instruments;
 * disconnecting an instrument through it also drops that instrument from the CommsAPI's connected
 * list.
 */
using System.Collections.Generic;
using LanleLia.Squid;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Database;

namespace LanleLia.Goldfish
{
    public class FakeCore : Core
    {
        private CommsAPI parentCommsAPI;

        public FakeCore(CommsAPI setAPI)
            : base(1)
        {
            parentCommsAPI = setAPI;
            dataDBConn = new DBConnection("");
        }

        public override void Disconnect(LanleLia.Squid.Instrument.SLM instrument)
        {
            instrument.Disconnect();
            parentCommsAPI.connectedInstruments.Remove(instrument);
        }
    }
}
