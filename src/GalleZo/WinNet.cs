using NetFwTypeLib;
using System.Net.Sockets;

namespace GalleZo;
