-- The table ClickHouseEventWriter fills (ClickHouse:EventsTable, default valravan.gf_events): one
-- row per inbox event projected by ClickHouseInboxConsumer. Apply once, one statement at a time:
--   clickhouse-client --multiquery < gf_events.sql
CREATE DATABASE IF NOT EXISTS valravan;

CREATE TABLE IF NOT EXISTS valravan.gf_events
(
    event_id String,
    tenant_id String,
    source String,
    event_type String,
    aggregate_key Nullable(String),
    user_id Nullable(String),
    status Nullable(String),
    priority Nullable(String),
    title Nullable(String),
    summary Nullable(String),
    content_type Nullable(String),
    correlation_id Nullable(String),
    tags Array(String),
    created_at DateTime64(3, 'UTC'),
    updated_at DateTime64(3, 'UTC')
)
ENGINE = MergeTree
ORDER BY (tenant_id, created_at);
