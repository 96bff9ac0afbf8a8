using Syravan;
using System.Web;

namespace GalleZo;
