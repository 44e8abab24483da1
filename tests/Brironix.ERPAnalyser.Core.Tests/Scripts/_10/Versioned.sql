SELECT 'release 10';
