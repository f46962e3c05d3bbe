UPDATE nast SET fstream = 1;
