var SudokuEngine = {}; // Stand-in for the game's engine: only the marker that GameIsAvailable looks for.
