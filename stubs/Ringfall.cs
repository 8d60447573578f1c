/*
 * Stand-in for the Ringfall game, which is not part of this project: it appends one line saying
 * that it started, with its arguments, to ringfall-started.txt in its working folder and exits.
 */
using System;
using System.IO;

static class Game {
	static void Main(string[] args) {
		File.AppendAllText("ringfall-started.txt", "Ringfall started " + string.Join(" ", args) + Environment.NewLine);
	}
}
