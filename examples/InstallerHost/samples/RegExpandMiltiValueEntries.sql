CREATE TABLE `Registry` (`Registry` TEXT PRIMARY KEY, `Root` INTEGER, `Key` TEXT, `Name` TEXT, `Value` TEXT, `Component_` TEXT);
INSERT INTO `Registry` VALUES ('RegServers', 2, 'Software\Brarovo', 'Servers', '{~SERVER1}[~]{~SERVER2}[~]{~SERVER3}[~]', 'MainComponent');
INSERT INTO `Registry` VALUES ('RegPlain', 2, 'Software\Brarovo', 'Plain', 'unchanged', 'MainComponent');
