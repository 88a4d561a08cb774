using GaldaLix.Client;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ServerListRemembersAnOwnAddress()
        {
            ServerList.Load("10.1.2.3:7777");
            Assert.True(ServerList.IsCustom);
            Assert.Equal("10.1.2.3:7777", ServerList.Address);
            ServerList.Save();
            ServerList.Selected = 0;
            ServerList.Custom = "";
            // The saved choice wins over the address passed in.
            ServerList.Load("");
            Assert.True(ServerList.IsCustom);
            Assert.Equal("10.1.2.3:7777", ServerList.Address);
            ServerList.Selected = 1;
            ServerList.Save();
            ServerList.Load("10.9.9.9");
            Assert.Equal(ServerList.Known[1].Address, ServerList.Address);
        }
    }
}
