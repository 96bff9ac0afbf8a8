using System.Management;
using System.Security.Cryptography;

namespace GalleZo;
