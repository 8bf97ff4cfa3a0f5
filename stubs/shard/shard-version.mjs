export const SHARD_VERSION = "1.0.0";
