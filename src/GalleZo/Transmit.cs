using System.Windows;

namespace GalleZo;
