CREATE TABLE `Property` (`Property` TEXT PRIMARY KEY, `Value` TEXT);
INSERT INTO `Property` VALUES ('INSTALLDIR', '/opt/brarovo/');
INSERT INTO `Property` VALUES ('CONNECTION', 'Server=[SERVER];Data=[INSTALLDIR]data');
INSERT INTO `Property` VALUES ('StringReplaceParams', 'CONNECTION=/opt/brarovo/|/srv/brarovo/');
