namespace ZalvoTo.Plugins.YouTube;
