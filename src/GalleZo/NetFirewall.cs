using System.Net.NetworkInformation;

namespace GalleZo;
