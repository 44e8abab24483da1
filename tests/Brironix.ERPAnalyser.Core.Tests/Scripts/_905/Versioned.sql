SELECT 'release 9.05';
