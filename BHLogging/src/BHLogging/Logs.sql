-- Таблица журнала для DbLogging (INSERT INTO Logs(MessageName,LevelName,TimeName))
CREATE TABLE Logs (
    MessageName TEXT,
    LevelName TEXT,
    TimeName TEXT
);
