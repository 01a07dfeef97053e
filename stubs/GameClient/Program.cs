// Stand-in (stubs/) for the MU Online game client, main.exe: the launcher starts it and comes back when it exits.
Console.WriteLine("main.exe de prueba: reemplaza al cliente de MU Online (stubs/GameClient).");
Console.WriteLine("Pulsa Enter para cerrar el juego y volver al launcher.");
Console.ReadLine();
