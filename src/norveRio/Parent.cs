namespace norveRio;
