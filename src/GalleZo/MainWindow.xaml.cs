namespace GalleZo;
