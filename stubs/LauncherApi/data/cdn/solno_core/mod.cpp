name = "Solno Core";
