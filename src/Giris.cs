/*
 * Passes a new TarlaBayiSektoru and the command-line arguments to Baslat.Calistir.
 */
using System;
using CY.Arayuz;

namespace TarlaBayi;

public static class Giris
{
	[STAThread]
	public static int Main(string[] args)
	{
		// The int result becomes the process exit code.
		return Baslat.Calistir(new TarlaBayiSektoru(), args);
	}
}
