SELECT 'GoodProbe';
