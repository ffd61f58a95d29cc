namespace Gartatia.Shared { }
