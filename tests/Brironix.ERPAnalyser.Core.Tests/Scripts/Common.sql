SELECT 'common';
