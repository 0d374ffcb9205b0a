// Stand-in for the maker's flash bridge, which carries jobs to the central server. That server
// can't be had here, so the bridge only holds what it is given, for the host to read back.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MELDADEX.Central.FlashBridge.Arguments;
using MELDADEX.Communication.Core.Models;
using MELDADEX.Communication.Core.Models.Enums;

namespace MELDADEX.Central.FlashBridge.Arguments
{
    public class MELDADEXFlashBridgeInitArgument
    {
        public string ConnectionString { get; set; }
        public int StoreID { get; set; }
    }
}

namespace MELDADEX.Central.FlashBridge.Components
{
    public class MELDADEXFlashBridge
    {
        public static MELDADEXFlashBridge Instance { get; } = new();

        public string ConnectionString { get; private set; }

        /// <summary>
        /// The store that the bridge was initialised with.
        /// </summary>
        public int OriginalSource { get; private set; }

        /// <summary>
        /// The business objects held for sending, with their destinations.
        /// </summary>
        public List<(BusinessObject BusinessObject, Destination Destination)> Holder { get; } = [];

        public void Initialize(MELDADEXFlashBridgeInitArgument args)
        {
            ConnectionString = args.ConnectionString;
            OriginalSource = args.StoreID;
        }

        public IDisposable AutoTransaction()
        {
            return new Transaction();
        }

        public Task AddJobToHolder(BusinessObject businessObject, Destination destination)
        {
            lock (Holder)
            {
                Holder.Add((businessObject, destination));
            }
            return Task.CompletedTask;
        }

        private sealed class Transaction : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
