using System;
using System.Drawing;

/// <summary>Fenêtre de premier niveau.</summary>
internal struct WinInfo
{
    public IntPtr Hwnd;
    public uint Pid;
    public string Cls;
    public Rectangle Rect;
}

/// <summary>État observé du dossier patient.</summary>
internal struct Dossier
{
    public bool OplusOpen;      // fenêtre OPLUS ouverte
    public string Login;        // login
    public bool ProcAlive;      // processus OPLUS présent
    public bool Minimized;      // la fenêtre est minimisée
    public string Note;
    public string Contexte;
}
