-- The tables Push.Director writes its metrics to (PushPriceManager and PushMarketInfoManager:
-- per-minute counts; PushPingManager: ping round trips).
CREATE TABLE dbo.PriceChangeMetrics (
    TaskId NVARCHAR(100) NOT NULL,
    ClientId NVARCHAR(100) NULL,
    MetricType NVARCHAR(20) NOT NULL,
    MessageCount INT NOT NULL,
    ItemCount INT NULL
);

CREATE TABLE dbo.Pings (
    TaskId NVARCHAR(100) NOT NULL,
    ClientId NVARCHAR(100) NULL,
    RoundTripMs FLOAT NOT NULL,
    MessagesInQueue INT NOT NULL
);
